namespace RalviBex.Services;

/// <summary>
/// إعدادات عميل خادم التراخيص.
/// </summary>
public class LicensingOptions
{
    /// <summary>
    /// Both default to empty strings, never null, when not configured.
    /// </summary>
    public string ServerUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}
