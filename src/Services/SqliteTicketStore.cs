/*
 * Reads and writes the ticket table and status row of a company's SQLite file, opening a fresh
 * connection for every call so nothing is held between calls. TryBeginReadAsync sets IsRunning in
 * row 1, or returns false and changes nothing when IsButootaRead is 1; EndReadAsync clears
 * IsRunning and records the error text. ImportAsync skips lines already stored for the same sign.
 * GetPendingPnrsAsync lists PNRs whose rows have IsUpdated = 0, and SetClientIdAsync fills those
 * rows and marks them done.
 */
using Microsoft.Data.Sqlite;
using RalviBex.Models;

namespace RalviBex.Services;

/// <summary>
/// The company's SQLite file that the transfer program reads. Its tables mirror the MySQL ones
/// (valridex_data, reader_status) and are created when the file lacks them. reader_status row 1
/// is shared: IsButootaRead = 1 while the transfer program holds the file, IsRunning = 1 while this
/// reader writes to it.
/// </summary>
public class SqliteTicketStore : ISqliteTicketStore
{
    /// <summary>
    /// Runs on every open. IF NOT EXISTS makes it a no-op on a file that already has the tables,
    /// and Microsoft.Data.Sqlite runs each statement of the one command in turn.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS valridex_data (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CompId INTEGER NOT NULL DEFAULT 0,
    SignId INTEGER,
    PaxName TEXT, Pnr TEXT, Route TEXT, TktClass TEXT, Ticket TEXT, Coupon TEXT, CarrierId TEXT,
    IssueDate TEXT, Flt TEXT, FlightDate TEXT, Status TEXT,
    Fare NUMERIC NOT NULL DEFAULT 0, TotalTax NUMERIC NOT NULL DEFAULT 0, Comm NUMERIC NOT NULL DEFAULT 0,
    Total NUMERIC NOT NULL DEFAULT 0, Balance NUMERIC NOT NULL DEFAULT 0,
    AgentId TEXT, VendorId TEXT, Curr TEXT, ClientId TEXT,
    InsertedDate TEXT NOT NULL,
    IsTransfered INTEGER NOT NULL DEFAULT 0,
    IsUpdated INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS IX_valridex_data_SignId_Ticket ON valridex_data (SignId, Ticket);
CREATE TABLE IF NOT EXISTS reader_status (
    RunningId INTEGER PRIMARY KEY,
    IsRunning INTEGER NOT NULL DEFAULT 0,
    IsButootaRead INTEGER NOT NULL DEFAULT 0,
    CheckTime TEXT,
    ErrorMsg TEXT);";

    /// <summary>
    /// The order must match the values array in ImportAsync, because parameters are filled by
    /// position. A column added here needs its value at the same index there.
    /// </summary>
    private static readonly string[] Columns =
    {
        "CompId", "SignId", "PaxName", "Pnr", "Route", "TktClass", "Ticket", "Coupon", "CarrierId",
        "IssueDate", "Flt", "FlightDate", "Status", "Fare", "TotalTax", "Comm", "Total", "Balance",
        "AgentId", "VendorId", "Curr", "ClientId", "InsertedDate", "IsTransfered", "IsUpdated"
    };

    public async Task<bool> TryBeginReadAsync(string path, CancellationToken ct)
    {
        await using var conn = await OpenAsync(path, ct);
        // BEGIN IMMEDIATE takes the write lock first, so the check and the mark are one step for
        // the transfer program too.
        await using var tx = conn.BeginTransaction(deferred: false);

        await using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT IsButootaRead FROM reader_status WHERE RunningId = 1";
            // When the row does not exist yet, ExecuteScalar gives null, which counts as 0, so a
            // new file lets the read begin. Returning here disposes the transaction uncommitted,
            // which rolls it back and releases the lock.
            if (Convert.ToInt64(await check.ExecuteScalarAsync(ct) ?? 0L) == 1)
                return false;
        }

        // Sets IsRunning = 1 inside the same locked transaction. The null error keeps the last
        // ErrorMsg.
        await SetStatusAsync(conn, true, null, ct);
        await tx.CommitAsync(ct);
        return true;
    }

    public async Task EndReadAsync(string path, string? error, CancellationToken ct)
    {
        await using var conn = await OpenAsync(path, ct);
        // Does not check IsButootaRead. A null error becomes the empty string, so this always
        // overwrites ErrorMsg, clearing it after a clean run, whereas the null passed by
        // TryBeginReadAsync keeps the old message.
        await SetStatusAsync(conn, false, error ?? string.Empty, ct);
    }

    public async Task<int> ImportAsync(string path, IReadOnlyList<VidcomData> rows, CancellationToken ct)
    {
        // An empty batch returns 0 before the file is even opened.
        if (rows.Count == 0) return 0;
        await using var conn = await OpenAsync(path, ct);
        // One transaction covers the whole batch. If any insert throws, disposal rolls back every
        // row of the batch.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);

        // Same line rule as MySQL: a line is stored once per sign (Ticket + Coupon + Status + IssueDate).
        var seen = new HashSet<string>();
        // Loads the existing line keys of every sign in the batch. IS rather than = lets a null
        // SignId match stored rows whose SignId is null; such keys start with "#", while sign 7
        // gives "7#".
        foreach (var signId in rows.Select(r => r.SignId).Distinct())
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Ticket, Coupon, Status, IssueDate FROM valridex_data WHERE SignId IS @sign";
            cmd.Parameters.AddWithValue("@sign", (object?)signId ?? DBNull.Value);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                seen.Add(signId + "#" + VidcomImportService.LineKey(Text(r, 0)!, Text(r, 1), Text(r, 2), Text(r, 3)));
        }

        await using var insert = conn.CreateCommand();
        insert.CommandText = $"INSERT INTO valridex_data ({string.Join(", ", Columns)}) " +
                             $"VALUES ({string.Join(", ", Columns.Select(c => "@" + c))})";
        // The parameters are created once with null values, and each row only replaces their
        // values.
        foreach (var c in Columns)
            insert.Parameters.Add(new SqliteParameter("@" + c, null));

        var written = 0;
        foreach (var row in rows)
        {
            // HashSet.Add returns false for a key already present, so lines already in the file
            // and repeats within this batch are skipped alike. For example, two rows of sign 7
            // with the same Ticket, Coupon, Status and IssueDate give one insert.
            if (!seen.Add(row.SignId + "#" + VidcomImportService.LineKey(row.Ticket!, row.Coupon, row.Status, row.IssueDate)))
                continue;

            object?[] values =
            {
                row.CompId, row.SignId, row.PaxName, row.Pnr, row.Route, row.TktClass, row.Ticket, row.Coupon,
                row.CarrierId, row.IssueDate, row.Flt, row.FlightDate, row.Status, row.Fare, row.TotalTax,
                row.Comm, row.Total, row.Balance, row.AgentId, row.VendorId, row.Curr, row.ClientId,
                row.InsertedDate, row.IsTransfered, row.IsUpdated
            };
            for (var i = 0; i < values.Length; i++)
                insert.Parameters[i].Value = values[i] ?? DBNull.Value;
            // Each insert affects one row, so the result counts only the lines actually written.
            written += await insert.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
        return written;
    }

    public async Task<List<string>> GetPendingPnrsAsync(string path, int signId, CancellationToken ct)
    {
        await using var conn = await OpenAsync(path, ct);
        await using var cmd = conn.CreateCommand();
        // Returns each PNR once, from this sign's rows that have IsUpdated = 0 and a non-empty
        // PNR; the list is empty when none are left. DISTINCT compares with case, so PNRs that
        // differ only in case come back as separate entries.
        cmd.CommandText = "SELECT DISTINCT Pnr FROM valridex_data WHERE SignId = @sign AND IsUpdated = 0 AND Pnr IS NOT NULL AND Pnr <> ''";
        cmd.Parameters.AddWithValue("@sign", signId);

        var pnrs = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            pnrs.Add(r.GetString(0));
        return pnrs;
    }

    public async Task<int> SetClientIdAsync(string path, int signId, string pnr, string? clientId, CancellationToken ct)
    {
        await using var conn = await OpenAsync(path, ct);
        await using var cmd = conn.CreateCommand();
        // PNRs compare without case, as MySQL's collation does.
        cmd.CommandText = "UPDATE valridex_data SET ClientId = @client, IsUpdated = 1 " +
                          "WHERE SignId = @sign AND Pnr = @pnr COLLATE NOCASE AND IsUpdated = 0";
        cmd.Parameters.AddWithValue("@client", (object?)clientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sign", signId);
        cmd.Parameters.AddWithValue("@pnr", pnr);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task SetStatusAsync(SqliteConnection conn, bool isRunning, string? error, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // The transfer program's flag is left as it is; a null error keeps the last one.
        cmd.CommandText = @"INSERT INTO reader_status (RunningId, IsRunning, CheckTime, ErrorMsg)
            VALUES (1, @running, @time, @error)
            ON CONFLICT(RunningId) DO UPDATE SET IsRunning = excluded.IsRunning, CheckTime = excluded.CheckTime,
                ErrorMsg = COALESCE(excluded.ErrorMsg, reader_status.ErrorMsg)";
        // An upsert on RunningId 1: the first call on a new file inserts the row with
        // IsButootaRead at its default of 0. Later calls change only IsRunning, CheckTime and
        // ErrorMsg.
        cmd.Parameters.AddWithValue("@running", isRunning);
        // Local time, not UTC.
        cmd.Parameters.AddWithValue("@time", DateTime.Now);
        cmd.Parameters.AddWithValue("@error", (object?)error ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Opens the file without pooling, so no handle stays open for the transfer program to trip
    /// over, and creates the tables it lacks.
    /// </summary>
    private static async Task<SqliteConnection> OpenAsync(string path, CancellationToken ct)
    {
        // ReadWriteCreate creates the file when the path does not exist. DefaultTimeout is in
        // seconds and bounds how long a command keeps retrying while the other program holds the
        // lock.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString());
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = Schema;
        // The schema runs before any caller's command, so every method can rely on both tables
        // existing. The caller owns the returned connection and disposes it.
        await cmd.ExecuteNonQueryAsync(ct);
        return conn;
    }

    /// <summary>
    /// Reads column i as a string, with SQL NULL becoming null.
    /// </summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
