#nullable disable
namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Windows information section data for a report.
/// </summary>
/// <param name="CurrentUser">Current user domain.</param>
/// <param name="ComputerName">Computer name.</param>
/// <param name="EditionID">Windows edition ID.</param>
/// <param name="InstallDate">Installation date.</param>
/// <param name="LicenseChannel">License channel.</param>
/// <param name="ProductKeyChannel">Product key channel.</param>
/// <param name="WindowsDirectory">Windows directory path.</param>
/// <param name="SystemRoot">System root path.</param>
/// <param name="OSArchitecture">OS architecture.</param>
/// <param name="DeviceGuid">Device GUID.</param>
/// <param name="DisplayVersion">Display version.</param>
public sealed record WindowsReportSection(
    string CurrentUser,
    string ComputerName,
    string EditionID,
    string InstallDate,
    string LicenseChannel,
    string ProductKeyChannel,
    string WindowsDirectory,
    string SystemRoot,
    string OSArchitecture,
    string DeviceGuid,
    string DisplayVersion);
