/*
 * Tests that the importer writes Vidcom lines into each storage target a company selects, and
 * skips lines it has already stored. Each helper opens its own context from TestDatabase, so the
 * second import must find duplicates from stored rows rather than from tracked entities.
 * AddSignAsync creates the sign the lines belong to, and Lines builds a fixed batch. ImportAsync
 * runs the importer over that batch, and SqliteCount reads the SQLite file directly to check what
 * landed there.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using RalviBex.Models;
using RalviBex.Services;

namespace RalviBex.Tests;

public class VidcomImportServiceTests : TestDatabase
{
    private async Task<int> AddSignAsync(Company company)
    {
        await using var db = NewDb();
        // The username is built from the company id so each company gets its own sign;
        // SaveChangesAsync assigns the Id that is returned.
        var sign = new ValridexSign { CompId = company.Id, Username = "u" + company.Id, PasswordEncrypted = "cA==", LoginUrl = "http://x/VARS/Agent/login.aspx" };
        db.ValridexSigns.Add(sign);
        await db.SaveChangesAsync();
        return sign.Id;
    }

    /// <summary>
    /// The five lines reduce to four distinct ones: the fourth matches the first once ticket and
    /// coupon are trimmed and status case is ignored, and the last has a blank ticket.
    /// </summary>
    private static List<VidcomData> Lines(int signId, int compId) =>
    [
        new() { SignId = signId, CompId = compId, Ticket = "8340464960", Coupon = "1", Status = "TKT", IssueDate = "05/03/2026", Pnr = "ABC123", InsertedDate = DateTime.Now },
        // Same ticket, other coupon: a line of its own.
        new() { SignId = signId, CompId = compId, Ticket = "8340464960", Coupon = "2", Status = "TKT", IssueDate = "05/03/2026", Pnr = "ABC123", InsertedDate = DateTime.Now },
        // Same ticket voided later: a line of its own.
        new() { SignId = signId, CompId = compId, Ticket = "8340464960", Coupon = "1", Status = "VO", IssueDate = "05/03/2026", Pnr = "ABC123", InsertedDate = DateTime.Now },
        // The same line again, in other case and spacing.
        new() { SignId = signId, CompId = compId, Ticket = " 8340464960", Coupon = "1 ", Status = "tkt", IssueDate = "05/03/2026", Pnr = "ABC123", InsertedDate = DateTime.Now },
        new() { SignId = signId, CompId = compId, Ticket = " ", Status = "MD", IssueDate = "05/03/2026", InsertedDate = DateTime.Now },
    ];

    private async Task<int> ImportAsync(Company company, int signId)
    {
        await using var db = NewDb();
        var importer = new VidcomImportService(db, new SqliteTicketStore(), NullLogger<VidcomImportService>.Instance);
        return await importer.ImportAsync(Lines(signId, company.Id), company, CancellationToken.None);
    }

    private static long SqliteCount(string path, int signId)
    {
        // Pooling is off so that disposing the connection really closes the file.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=false");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM valridex_data WHERE SignId = @sign";
        cmd.Parameters.AddWithValue("@sign", signId);
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public async Task ImportAsync_StoresNewLinesOnceInEachTargetOfTheCompany()
    {
        // The SQLite-only and Both companies share one file, so SqliteCount tells their rows apart
        // by SignId.
        var sqlite = TempFile("db");
        var mySqlOnly = await AddCompanyAsync(TicketStorage.MsSql);
        var sqliteOnly = await AddCompanyAsync(TicketStorage.Sqlite, sqlite);
        var both = await AddCompanyAsync(TicketStorage.Both, sqlite);
        var (s1, s2, s3) = (await AddSignAsync(mySqlOnly), await AddSignAsync(sqliteOnly), await AddSignAsync(both));

        // MySQL drops the line without a ticket; the SQLite file keeps it.
        Assert.Equal(3, await ImportAsync(mySqlOnly, s1));
        Assert.Equal(4, await ImportAsync(sqliteOnly, s2));
        // For Both the returned count is 3, yet the file still receives all 4 rows, as the final
        // assertion shows.
        Assert.Equal(3, await ImportAsync(both, s3));

        // Repeating the same import finds every line already stored and adds nothing.
        Assert.Equal(0, await ImportAsync(mySqlOnly, s1));
        Assert.Equal(0, await ImportAsync(sqliteOnly, s2));
        Assert.Equal(0, await ImportAsync(both, s3));

        await using var db = NewDb();
        Assert.Equal(3, await db.VidcomData.CountAsync(x => x.SignId == s1 && x.CompId == mySqlOnly.Id));
        // The SQLite-only company writes nothing through the EF context.
        Assert.Equal(0, await db.VidcomData.CountAsync(x => x.SignId == s2));
        Assert.Equal(3, await db.VidcomData.CountAsync(x => x.SignId == s3));
        // s1 has no rows in the file because its company stores only through the EF context.
        Assert.Equal((0, 4, 4), (SqliteCount(sqlite, s1), SqliteCount(sqlite, s2), SqliteCount(sqlite, s3)));
    }

    [Fact]
    public async Task ImportAsync_RefusesSqliteCompanyWithoutFilePath()
    {
        var company = await AddCompanyAsync(TicketStorage.Sqlite);
        var signId = await AddSignAsync(company);
        // A company set to Sqlite with no file path makes the import throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ImportAsync(company, signId));
    }
}
