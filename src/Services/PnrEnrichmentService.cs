/*
 * Gathers PNRs whose rows are still not updated from the MySQL VidcomData table, from the
 * company's SQLite store, or both, and looks up each PNR's client id through the GDS service. A
 * successful lookup writes the id into the matching rows of each store and marks them updated. The
 * method returns the number of updated rows.
 */
using Microsoft.EntityFrameworkCore;
using RalviBex.Data;
using RalviBex.Models;

namespace RalviBex.Services;

public class PnrEnrichmentService : IPnrEnrichmentService
{
    private readonly ValridexDbContext _db;
    private readonly IValridexGdsService _gds;
    private readonly ISqliteTicketStore _sqlite;
    private readonly ILogger<PnrEnrichmentService> _logger;

    public PnrEnrichmentService(
        ValridexDbContext db,
        IValridexGdsService gds,
        ISqliteTicketStore sqlite,
        ILogger<PnrEnrichmentService> logger)
    {
        _db = db;
        _gds = gds;
        _sqlite = sqlite;
        _logger = logger;
    }

    public async Task<int> EnrichClientIdsAsync(
        IValridexSession session,
        string homeUrl,
        int signId,
        Company company,
        CancellationToken ct)
    {
        var mySqlPnrs = company.UsesMySql
            ? await _db.VidcomData
                .Where(x => x.SignId == signId && !x.IsUpdated && x.Pnr != null)
                .Select(x => x.Pnr!)
                .Distinct()
                .ToListAsync(ct)
            : new List<string>();

        var sqlitePath = company.UsesSqlite ? company.SqlitePath : null;
        var sqlitePnrs = string.IsNullOrWhiteSpace(sqlitePath)
            ? new List<string>()
            : await _sqlite.GetPendingPnrsAsync(sqlitePath, signId, ct);

        // Duplicates are merged ignoring case, so "ABC123" from MySQL and "abc123" from SQLite
        // give one GDS lookup.
        var pnrs = mySqlPnrs.Union(sqlitePnrs, StringComparer.OrdinalIgnoreCase).ToList();

        var updatedCount = 0;

        foreach (var pnr in pnrs)
        {
            ct.ThrowIfCancellationRequested();

            var lookup = await _gds.GetClientIdForPnrAsync(session, homeUrl, pnr, ct);
            // A failed lookup leaves the rows not updated, so a later run picks this PNR up again.
            if (!lookup.Success)
                continue;

            var mySqlRows = await _db.VidcomData
                .Where(x => x.SignId == signId && x.Pnr == pnr && !x.IsUpdated)
                .ToListAsync(ct);

            foreach (var row in mySqlRows)
            {
                // ClientId may be null, as the log line shows, yet the rows are still marked
                // updated and will not be retried.
                row.ClientId = lookup.ClientId;
                row.IsUpdated = true;
            }

            updatedCount += mySqlRows.Count;
            // Changes are saved after each PNR, so rows already done stay saved if cancellation
            // stops the loop later.
            await _db.SaveChangesAsync(ct);

            if (!string.IsNullOrWhiteSpace(sqlitePath))
            {
                var sqliteUpdated = await _sqlite.SetClientIdAsync(
                    sqlitePath, signId, pnr, lookup.ClientId, ct);
                // When both stores are used, only the MySQL rows are counted.
                if (!company.UsesMySql)
                    updatedCount += sqliteUpdated;
            }

            _logger.LogInformation(
                "PNR {Pnr}: ClientId = {ClientId}", pnr, lookup.ClientId ?? "(غير موجود)");
        }

        return updatedCount;
    }
}
