/*
 * Tests the import-accounts command, which copies accounts from an older app's SQLite file into
 * the program's database under a chosen company. OldAppFile builds that file with valridexSigns
 * rows and optional NoneAir agent rows. Each test then either launches the built program as a
 * child process, so that startup creates and migrates the database, or calls
 * AccountImporter.RunAsync directly with a context from NewDb. Results are judged by exit code and
 * by the rows left in ValridexSigns and their NoneAirAgents. The exit codes are 0 for success, 1
 * for bad arguments and 2 for an unknown company.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RalviBex.Tools;

namespace RalviBex.Tests;

public class AccountImporterTests : TestDatabase
{
    /// <summary>The old desktop app's file: valridexSigns (with its "Currancy" column) and NoneAir.</summary>
    private static string OldAppFile(string accounts, string agents = "")
    {
        // Every call makes a new temporary file, so each test gets its own source data.
        var path = TempFile("db");
        // Pooling=false makes disposing the connection close the file, so the importer or child
        // process can open it right away.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=false");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The accounts and agents arguments are spliced in as raw SQL VALUES lists, so callers
        // pass tuple text in the column order shown. An empty agents string skips the NoneAir
        // insert and leaves that table empty.
        cmd.CommandText = @"CREATE TABLE valridexSigns (userId INTEGER, username TEXT, password TEXT, loginUrl TEXT,
                IsActive INTEGER, NoFile INTEGER, Currancy TEXT, NoneAir INTEGER, VendorFT TEXT);
            CREATE TABLE NoneAir (UserId INTEGER, AgentId TEXT);
            INSERT INTO valridexSigns VALUES " + accounts + ";" +
            (agents == "" ? "" : "INSERT INTO NoneAir VALUES " + agents + ";");
        // One call runs the whole multi-statement batch: both CREATEs and the INSERTs.
        cmd.ExecuteNonQuery();
        return path;
    }

    /// <summary>
    /// Launches RalviBex.dll from the test output folder through dotnet and returns its exit code
    /// with stdout and stderr joined. The connection string goes through the environment, where the
    /// double underscore in ConnectionStrings__ValridexDb maps to the ConnectionStrings:ValridexDb
    /// configuration key.
    /// </summary>
    private static async Task<(int Code, string Output)> RunProgramAsync(string connectionString, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalviBex.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["ConnectionStrings__ValridexDb"] = connectionString;
        using var p = Process.Start(psi)!;
        // Both streams start being read before the wait, so a child that fills a pipe buffer
        // cannot block while the test waits for it to exit.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // The wait is capped at two minutes; past that, WaitAsync throws a TimeoutException and
        // the test fails.
        await p.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(2));
        return (p.ExitCode, await output + await error);
    }

    // The database is not created beforehand: the program's start creates and migrates it.
    public override Task InitializeAsync() => Task.CompletedTask;

    [Fact]
    public async Task ImportAccountsCommand_CreatesDatabaseThenAddsAccountsWithAgents()
    {
        // The first row has a username padded with spaces. The second is inactive, with NoFile and
        // NoneAir set, an empty currency and VendorFT V77. The third has NULL username, password
        // and login URL. User 7's agents include a case-only duplicate and a blank id.
        var file = OldAppFile(
            "(5, ' agent1 ', 'cGFzcw==', 'http://portal.example/Alpha/VARS/Agent/login.aspx', 1, 0, 'USD', 0, NULL)," +
            "(7, 'agent2', 'cGFzcw==', 'http://portal.example/Beta/VARS/Agent/login.aspx', 0, 1, '', 1, 'V77')," +
            "(8, NULL, NULL, NULL, 1, 0, 'LYD', 0, NULL)",
            "(7, 'ag1'), (7, 'AG1'), (7, ' ')");

        // The company does not exist yet, so the run must exit with 2 and name the missing company
        // id.
        var unknown = await RunProgramAsync(ConnectionString, "import-accounts", file, "--comp", "999");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("company 999 does not exist", unknown.Output);

        var company = await AddCompanyAsync();
        // The --start value becomes every imported account's StartDate.
        var run = await RunProgramAsync(ConnectionString, "import-accounts", file, "--comp", company.Id.ToString(), "--start", "2026-11-03");
        Assert.True(run.Code == 0, run.Output);
        Assert.Contains("DONE: 3 account(s) added, 0 skipped.", run.Output);

        await using var db = NewDb();
        var signs = await db.ValridexSigns.Include(s => s.NoneAirAgents).OrderBy(s => s.Id).ToListAsync();
        // Old userId values are kept as the new Ids when they are free.
        Assert.Equal(new[] { 5, 7, 8 }, signs.Select(s => s.Id));
        Assert.All(signs, s => Assert.Equal(company.Id, s.CompId));
        // The padded username comes back trimmed, and the NULL VendorFT stays null.
        Assert.Equal(("agent1", "USD", true, (string?)null, new DateTime(2026, 11, 3)),
            (signs[0].Username, signs[0].Currency, signs[0].IsActive, signs[0].VendorFT, signs[0].StartDate!.Value));
        // The empty old currency is stored as LYD, and the flags and VendorFT of row 7 carry over.
        Assert.Equal(("LYD", false, true, true, "V77"),
            (signs[1].Currency, signs[1].IsActive, signs[1].NoFile, signs[1].NoneAir, signs[1].VendorFT));
        // 'ag1' and 'AG1' collapse to one agent, compared without regard to case, with the first
        // spelling kept. The blank ' ' is dropped.
        Assert.Equal("ag1", Assert.Single(signs[1].NoneAirAgents).AgentId);
        // An old row without username, password and login URL is still imported, with empty values.
        Assert.Equal(("", "", ""), (signs[2].Username, signs[2].PasswordEncrypted, signs[2].LoginUrl));
    }

    [Fact]
    public async Task Import_SkipsExistingRenumbersTakenIdsAndDryRunSavesNothing()
    {
        // The class overrides InitializeAsync to skip database creation, so tests that call
        // RunAsync in-process create it here first.
        await base.InitializeAsync();
        var company = await AddCompanyAsync();
        var comp = company.Id.ToString();
        await using (var db = NewDb())
        {
            // Seeds ids 1 ('same') and 2 ('owner') so that the next file collides with both.
            await AccountImporter.RunAsync(["import-accounts",
                OldAppFile("(1, 'same', 'cA==', 'http://a.example/VARS/Agent/login.aspx', 1, 0, 'LYD', 0, NULL)," +
                           "(2, 'owner', 'cA==', 'http://a.example/VARS/Agent/login.aspx', 1, 0, 'LYD', 0, NULL)"),
                "--comp", comp], db);
        }

        var file = OldAppFile(
            "(1, 'SAME', 'cA==', 'u', 1, 0, 'LYD', 0, NULL)," +     // already imported (case ignored)
            "(2, 'other', 'cA==', 'u', 1, 0, 'LYD', 1, 'V1')," +    // id 2 taken by another account
            "(3, 'fresh', 'cA==', 'u', 1, 0, 'LYD', 0, NULL)",
            "(2, 'AGX')");

        // A dry run still exits with 0, but the count stays at the two seeded accounts.
        await using (var db = NewDb())
            Assert.Equal(0, await AccountImporter.RunAsync(["import-accounts", file, "--comp", comp, "--dry-run"], db));
        await using (var db = NewDb())
            Assert.Equal(2, await db.ValridexSigns.CountAsync());

        // Without --renumber, 'SAME' is skipped as already imported, and 'other' is also left out
        // because its id 2 belongs to 'owner'. Only 'fresh' is added, at id 3, for 3 rows in all.
        await using (var db = NewDb())
            Assert.Equal(0, await AccountImporter.RunAsync(["import-accounts", file, "--comp", comp], db));
        await using (var db = NewDb())
            Assert.Equal(new[] { "same", "owner", "fresh" },
                (await db.ValridexSigns.OrderBy(s => s.Id).ToListAsync()).Select(s => s.Username));

        // The renumbered account's new id must not take id 4 of a later account of the same run.
        file = OldAppFile(
            "(2, 'other', 'cA==', 'u', 1, 0, 'LYD', 1, 'V1'), (4, 'later', 'cA==', 'u', 1, 0, 'LYD', 0, NULL)", "(2, 'AGX')");
        // With --renumber, 'other' gets an id above every id in the file (4 here) and keeps its
        // agent AGX. 'later' takes 4, bringing the total to 3 + 2 = 5.
        await using (var db = NewDb())
            Assert.Equal(0, await AccountImporter.RunAsync(["import-accounts", file, "--comp", comp, "--renumber"], db));
        await using (var db = NewDb())
        {
            var other = await db.ValridexSigns.Include(s => s.NoneAirAgents).SingleAsync(s => s.Username == "other");
            Assert.True(other.Id > 4);
            Assert.Equal("AGX", Assert.Single(other.NoneAirAgents).AgentId);
            Assert.Equal("later", (await db.ValridexSigns.FindAsync(4))!.Username);
            Assert.Equal(5, await db.ValridexSigns.CountAsync());
        }
    }

    [Fact]
    public async Task Import_RejectsBadArgumentsWithExitCodeOne()
    {
        await base.InitializeAsync();
        var file = OldAppFile("(1, 'a', 'cA==', 'u', 1, 0, 'LYD', 0, NULL)");
        await using var db = NewDb();
        // Each call must fail with 1: no file, no file path, a path that does not exist, a
        // non-numeric --comp, and a --start that is not in the year-month-day form the first test
        // uses.
        Assert.Equal(1, await AccountImporter.RunAsync(["import-accounts"], db));
        Assert.Equal(1, await AccountImporter.RunAsync(["import-accounts", "--comp", "1"], db));
        Assert.Equal(1, await AccountImporter.RunAsync(["import-accounts", file + ".missing", "--comp", "1"], db));
        Assert.Equal(1, await AccountImporter.RunAsync(["import-accounts", file, "--comp", "x"], db));
        Assert.Equal(1, await AccountImporter.RunAsync(["import-accounts", file, "--comp", "1", "--start", "01/02/2026"], db));
        // None of the refused calls may write an account.
        Assert.Equal(0, await db.ValridexSigns.CountAsync());
    }
}
