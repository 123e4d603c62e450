namespace RalviBex.Services;

/// <summary>
/// Positional record: immutable, with value equality over all members.
/// </summary>
public record ValridexLoginResult(
    bool Success,
    string? ReportUrl,
    string? ErrorMessage,
    IValridexSession? Session);

public record PnrClientIdResult(bool Success, string? ClientId);

/// <summary>An open, signed-in portal session, kept for the PNR lookups and closed on dispose.</summary>
public interface IValridexSession : IDisposable
{
}
