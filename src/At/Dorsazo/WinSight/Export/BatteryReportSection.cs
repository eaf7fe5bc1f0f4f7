#nullable disable
namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Battery section data for a report.
/// </summary>
/// <param name="Percent">Battery percentage.</param>
/// <param name="State">Battery charging state.</param>
public sealed record BatteryReportSection(
    string Percent,
    string State);
