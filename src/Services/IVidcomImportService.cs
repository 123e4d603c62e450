/*
 * Imports a batch of ticket rows on behalf of one company.
 */
using RalviBex.Models;

namespace RalviBex.Services;

public interface IVidcomImportService
{
    Task<int> ImportAsync(IEnumerable<VidcomData> rows, Company company, CancellationToken ct);
}
