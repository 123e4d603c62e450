/*
 * Logs an account in for one search day, and looks up a PNR's client id within an existing
 * session.
 */
using RalviBex.Models;

namespace RalviBex.Services;

public interface IValridexGdsService
{
    Task<ValridexLoginResult> LoginAndBuildReportUrlAsync(ValridexSign account, DateOnly searchDate, CancellationToken ct);

    Task<PnrClientIdResult> GetClientIdForPnrAsync(IValridexSession session, string homeUrl, string pnr, CancellationToken ct);
}
