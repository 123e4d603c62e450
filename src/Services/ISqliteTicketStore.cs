using RalviBex.Models;

namespace RalviBex.Services;

/// <summary>The SQLite file of the transfer program, for companies that store their tickets there.</summary>
public interface ISqliteTicketStore
{
    /// <summary>False while the transfer program holds the file; otherwise marks this reader running.</summary>
    Task<bool> TryBeginReadAsync(string path, CancellationToken ct);

    Task EndReadAsync(string path, string? error, CancellationToken ct);

    /// <summary>Writes the lines the file does not hold yet and returns how many were written.</summary>
    Task<int> ImportAsync(string path, IReadOnlyList<VidcomData> rows, CancellationToken ct);

    Task<List<string>> GetPendingPnrsAsync(string path, int signId, CancellationToken ct);

    Task<int> SetClientIdAsync(string path, int signId, string pnr, string? clientId, CancellationToken ct);
}
