/*
 * Copies account rows and their agent ids from an older SQLite file into the application's
 * database, under one company chosen on the command line. RunAsync checks the arguments and then
 * loads the whole source into memory through ReadSqliteAsync. It walks the accounts in ascending
 * id order and checks each one against a snapshot of existing ids and usernames: the account is
 * skipped, keeps its id, or gets a new id. Accounts that keep their id are saved first and
 * renumbered ones second, both inside one transaction that is committed at the end or rolled back
 * for a dry run. Exit code 0 means success or a dry run, 1 means bad arguments, and 2 means an
 * unknown company.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RalviBex.Data;
using RalviBex.Models;

namespace RalviBex.Tools;

/// <summary>
/// One-time importer: copies the Valridex accounts from the old desktop app's
/// SQLite database ("vedcom_row.db", table valridexSigns + NoneAir) into the
/// app's database, for ONE chosen company. Run it once per company,
/// after creating that company in the Companies page.
///
/// The source database is only READ.
/// </summary>
public static class AccountImporter
{
    public const string Command = "import-accounts";

    public static async Task<int> RunAsync(string[] args, ValridexDbContext db)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // args[0] is the command itself, so args[1] must be the file path; a call such as
        // "import-accounts --comp 5" is rejected here.
        if (args.Length < 2 || args[1].StartsWith("--"))
            return Usage("Missing SQLite file path.");

        var path = args[1];
        // Option returns null when the flag is absent or has no value after it, and int.TryParse
        // then fails on null, so --comp is effectively required.
        var compArg = Option(args, "--comp");
        var startArg = Option(args, "--start");
        var dryRun = args.Contains("--dry-run", StringComparer.OrdinalIgnoreCase);
        // --renumber: an id that is already used by a different account gets
        // a new (auto-assigned) id instead of being skipped.
        var renumber = args.Contains("--renumber", StringComparer.OrdinalIgnoreCase);

        if (!File.Exists(path))
            return Usage($"File not found: {path}");

        if (!int.TryParse(compArg, out var compId))
            return Usage("Missing or invalid --comp <company id>.");

        // Without --start, today's date is used; a value like 2025-13-01 fails the exact format
        // and ends the run with exit code 1.
        var start = DateTime.Today;
        if (startArg != null &&
            !DateTime.TryParseExact(startArg, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out start))
            return Usage("Invalid --start date, use yyyy-MM-dd.");

        // FindAsync looks the company up by primary key and returns null when no row matches.
        var company = await db.Companies.FindAsync(compId);
        if (company == null)
        {
            Console.WriteLine($"ERROR: company {compId} does not exist. Create it first in the Companies page.");
            Console.WriteLine("Existing companies: " +
                string.Join(", ", await db.Companies.Select(c => c.Id).ToListAsync()));
            return 2;
        }

        var (sourceAccounts, sourceAgents) = await ReadSqliteAsync(path);
        Console.WriteLine($"Source: {path}");
        Console.WriteLine($"Found {sourceAccounts.Count} account(s) and {sourceAgents.Count} issuing agent(s). " +
                          $"Target company: {compId}, start date: {start:yyyy-MM-dd}" +
                          (dryRun ? "  [DRY RUN]" : ""));
        Console.WriteLine();

        // Existing accounts (all companies), keyed by Id.
        var existing = await db.ValridexSigns
            .Select(s => new { s.Id, s.Username })
            .ToDictionaryAsync(s => s.Id, s => s.Username);

        var added = 0;
        var skipped = 0;
        // Holds the original source id next to the entity, so the report can print old -> new once
        // the database has filled in the new Id.
        var renumbered = new List<(int Old, ValridexSign New)>();

        // Both SaveChangesAsync calls below run in this one transaction, so the two batches are
        // committed together or not at all.
        await using var tx = await db.Database.BeginTransactionAsync();

        foreach (var src in sourceAccounts)
        {
            var newId = src.UserId;
            // Example: source #12 "bob" against existing #12 "Bob" is the same account, because
            // the comparison ignores case, and is skipped; against existing #12 "alice" it is
            // skipped unless --renumber is given.
            if (existing.TryGetValue(src.UserId, out var existingUser))
            {
                var sameAccount = string.Equals(existingUser, src.Username, StringComparison.OrdinalIgnoreCase);
                if (sameAccount || !renumber)
                {
                    Console.WriteLine($"  SKIP  #{src.UserId} {src.Username}  " +
                        $"({(sameAccount ? "already imported" : $"id used by {existingUser} - use --renumber to give it a new id")})");
                    skipped++;
                    continue;
                }

                // The id is taken and --renumber was asked for: give this
                // account a fresh id (auto-assigned) and remember the
                // mapping for the report.
                if (existing.Values.Any(u => string.Equals(u, src.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    Console.WriteLine($"  SKIP  #{src.UserId} {src.Username}  (already imported with another id)");
                    skipped++;
                    continue;
                }

                newId = 0; // auto-assign
            }

            var account = new ValridexSign
            {
                Id = newId, // 0 => let the database assign it
                CompId = compId,
                Username = src.Username ?? string.Empty,
                PasswordEncrypted = src.Password ?? string.Empty,
                LoginUrl = src.LoginUrl ?? string.Empty,
                StartDate = start,
                IsActive = src.IsActive,
                NoFile = src.NoFile,
                Currency = string.IsNullOrWhiteSpace(src.Currency) ? "LYD" : src.Currency,
                NoneAir = src.NoneAir,
                VendorFT = string.IsNullOrWhiteSpace(src.VendorFT) ? null : src.VendorFT
            };

            // Agents are matched by the original source id, not newId, and duplicates that differ
            // only in case, such as "ab1" and "AB1", collapse to one.
            foreach (var ag in sourceAgents.Where(x => x.UserId == src.UserId).Select(x => x.AgentId).Distinct(StringComparer.OrdinalIgnoreCase))
                account.NoneAirAgents.Add(new NoneAirAgent { AgentId = ag });

            // A renumbered account is added only after the others are saved (see below).
            if (newId != 0)
                db.ValridexSigns.Add(account);
            // The count includes renumbered accounts, even though they are only added to the
            // context after the first save.
            added++;

            var agents = account.NoneAirAgents.Count == 0
                ? ""
                : "  agents: " + string.Join(", ", account.NoneAirAgents.Select(a => a.AgentId));

            // Remember renumbered accounts; their new Id is known after SaveChanges.
            if (newId == 0)
                renumbered.Add((src.UserId, account));

            Console.WriteLine($"  ADD   #{src.UserId}{(newId == 0 ? " (new id)" : "")} {src.Username}  " +
                $"{ValridexSign.PlatformFromUrl(src.LoginUrl)}  {account.Currency}" +
                (src.NoneAir ? $"  NoneAir vendor {account.VendorFT}" : "") +
                (src.IsActive ? "" : "  (inactive)") +
                agents);
        }

        // No SaveChangesAsync has run yet, so rolling back discards nothing written; the tracked
        // entities stay only in this context.
        if (dryRun)
        {
            await tx.RollbackAsync();
            Console.WriteLine();
            Console.WriteLine($"DRY RUN: {added} would be added, {skipped} skipped. Nothing was saved.");
            return 0;
        }

        await db.SaveChangesAsync();
        // Saved after the explicit ids, so an auto-assigned id cannot take the id of a later
        // source account.
        db.ValridexSigns.AddRange(renumbered.Select(x => x.New));
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        Console.WriteLine();
        // acc.Id holds the database-assigned value here because the second SaveChangesAsync has
        // already run.
        foreach (var (oldId, acc) in renumbered)
            Console.WriteLine($"  RENUMBERED  {acc.Username}: #{oldId} -> #{acc.Id}");

        Console.WriteLine($"DONE: {added} account(s) added, {skipped} skipped.");
        return 0;
    }

    private static async Task<(List<SourceAccount> Accounts, List<SourceAgent> Agents)> ReadSqliteAsync(string path)
    {
        // ReadOnly mode opens the file without allowing writes to it.
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString();

        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync();

        // "Currancy" is spelled like that in this old table.
        var columns = await ColumnsAsync(conn, "valridexSigns");
        if (columns.Count == 0)
            throw new InvalidOperationException("Table valridexSigns not found in the SQLite file.");

        // When a column is missing, the SQL gets a literal instead, for example "0" for NoFile,
        // which Flag then reads as false.
        string Col(string name, string fallback) => columns.Contains(name) ? name : fallback;

        var accounts = new List<SourceAccount>();
        await using (var cmd = conn.CreateCommand())
        {
            // Sorting by userId cast to an integer gives numeric order (2 before 10); GetInt32
            // below expects every userId to convert to an integer.
            cmd.CommandText = $@"SELECT userId, trim(username), trim(password), trim(loginUrl),
                {Col("IsActive", "1")}, {Col("NoFile", "0")}, {Col("Currancy", "'LYD'")}, {Col("NoneAir", "0")}, {Col("VendorFT", "NULL")}
                FROM valridexSigns ORDER BY CAST(userId AS INTEGER)";

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                accounts.Add(new SourceAccount(
                    UserId: r.GetInt32(0),
                    Username: Text(r, 1),
                    Password: Text(r, 2),
                    LoginUrl: Text(r, 3),
                    IsActive: Flag(r, 4),
                    NoFile: Flag(r, 5),
                    Currency: Text(r, 6),
                    NoneAir: Flag(r, 7),
                    VendorFT: Text(r, 8)));
            }
        }

        var agents = new List<SourceAgent>();
        // A missing NoneAir table is allowed and simply leaves every account with no agents.
        var agentCols = await ColumnsAsync(conn, "NoneAir");
        if (agentCols.Count > 0)
        {
            await using var cmd = conn.CreateCommand();
            // Null and blank agent ids are filtered out in SQL, so GetString below never sees a
            // null.
            cmd.CommandText = "SELECT UserId, trim(AgentId) FROM NoneAir WHERE AgentId IS NOT NULL AND trim(AgentId) <> ''";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                agents.Add(new SourceAgent(r.GetInt32(0), r.GetString(1)));
        }

        return (accounts, agents);
    }

    /// <summary>
    /// The set ignores case, so a lookup for "IsActive" also finds a column named "isactive".
    /// </summary>
    private static async Task<HashSet<string>> ColumnsAsync(SqliteConnection conn, string table)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info(@t)";
        cmd.Parameters.AddWithValue("@t", table);

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(r.GetString(0));
        return result;
    }

    /// <summary>
    /// Only a value equal to 1 counts as true: 1 or "1" gives true, while 0, 2 or NULL give false;
    /// text that is not numeric makes Convert.ToInt64 throw.
    /// </summary>
    private static bool Flag(DbDataReader r, int i) =>
        !r.IsDBNull(i) && Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture) == 1;

    /// <summary>
    /// NULL stays null and any other value becomes trimmed text, so an empty string stays empty
    /// rather than null.
    /// </summary>
    private static string? Text(DbDataReader r, int i) =>
        r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)?.Trim();

    /// <summary>
    /// Flags are matched ignoring case, and the value is the next argument: in "import-accounts
    /// a.db --comp 645" the index of --comp is 2, so "645" is returned.
    /// </summary>
    private static string? Option(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// Prints the error and the usage text, then returns 1, which RunAsync passes on as its exit
    /// code.
    /// </summary>
    private static int Usage(string error)
    {
        Console.WriteLine("ERROR: " + error);
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  RalviBex.exe import-accounts <sqlite file> --comp <company id> [--start yyyy-MM-dd] [--renumber] [--dry-run]");
        Console.WriteLine();
        Console.WriteLine(@"Example:");
        Console.WriteLine(@"  RalviBex.exe import-accounts C:\OldApp\vedcom_row.db --comp 645 --start 2026-10-01");
        return 1;
    }

    /// <summary>One account row from the old SQLite table. Internal: only this class uses it.</summary>
    private record SourceAccount(
        int UserId, string? Username, string? Password, string? LoginUrl,
        bool IsActive, bool NoFile, string? Currency, bool NoneAir, string? VendorFT);

    /// <summary>
    /// One agent link read from the NoneAir table, keyed by the source account's id.
    /// </summary>
    private record SourceAgent(int UserId, string? AgentId);
}
