#nullable disable
namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Product/licensing section data for a report.
/// </summary>
/// <param name="ProductName">The product name.</param>
/// <param name="ProductID">The product ID.</param>
/// <param name="InstalledKey">The installed key.</param>
/// <param name="OEMKey">The OEM key.</param>
/// <param name="InstalledKeySuffix">The installed key suffix.</param>
/// <param name="BuildVersion">The build version.</param>
/// <param name="Activation">The activation status.</param>
/// <param name="ActivationDescription">The activation description.</param>
public sealed record ProductReportSection(
    string ProductName,
    string ProductID,
    string InstalledKey,
    string OEMKey,
    string InstalledKeySuffix,
    string BuildVersion,
    string Activation,
    string ActivationDescription);
