#nullable disable
namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// A single GPU entry in a report.
/// </summary>
/// <param name="Name">GPU name/description.</param>
/// <param name="VramMB">VRAM in megabytes.</param>
/// <param name="Driver">Driver version string.</param>
/// <param name="DriverDate">Driver date string.</param>
public sealed record GpuReportEntry(
    string Name,
    string VramMB,
    string Driver,
    string DriverDate);
