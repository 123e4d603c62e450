/*
 * Bundles a point-in-time view of expiry dates, messages and last check outcome.
 */
namespace RalviBex.Services;

/// <summary>
/// Record equality compares the two dictionaries by reference, not by their contents.
/// </summary>
public record LicenseSnapshot(
    bool DevelopmentMode,
    string ClientName,
    IReadOnlyDictionary<int, DateOnly> Expiry,
    IReadOnlyDictionary<int, string> Messages,
    DateOnly Today,
    DateTime? LastCheckAt,
    DateTime? LastSuccessAt,
    string? LastError
);
