/*
 * Fills ClientIds for one sign through a given session, home URL and company, returning an int.
 */
using RalviBex.Models;

namespace RalviBex.Services;

public interface IPnrEnrichmentService
{
    Task<int> EnrichClientIdsAsync(IValridexSession session, string homeUrl, int signId, Company company, CancellationToken ct);
}
