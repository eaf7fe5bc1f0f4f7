#nullable disable
namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Metadata about a generated report.
/// </summary>
/// <param name="Generated">When the report was generated.</param>
/// <param name="Mode">The report mode (Technical or Client).</param>
/// <param name="AppVersion">The WinSight application version.</param>
/// <param name="SensitiveDataIncluded">Whether sensitive data is included.</param>
/// <param name="PrivacyMode">The privacy handling mode.</param>
public sealed record ReportMetadata(
    string Generated,
    string Mode,
    string AppVersion,
    bool SensitiveDataIncluded,
    string PrivacyMode);
