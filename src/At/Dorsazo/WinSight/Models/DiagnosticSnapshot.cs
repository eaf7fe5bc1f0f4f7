/*
 * Immutable record for one diagnostic capture. Every property has an init default, so a partly
 * filled snapshot has empty lists and "Unknown" placeholders rather than nulls.
 */
namespace At.Dorsazo.WinSight.Models;

public sealed record DiagnosticSnapshot
{
    public DiagnosticProbeStatus Probes { get; init; } = new();

    /// <summary>
    /// Defaults to the local time at which the record is created, not when the data was gathered,
    /// unless it is set explicitly.
    /// </summary>
    public DateTime CapturedAt { get; init; } = DateTime.Now;

    /// <summary>
    /// Placeholder used until real metrics are supplied: nulls, a zero and "Unknown".
    /// </summary>
    public PerformanceSnapshot Performance { get; init; } =
        new(null, null, null, null, null, null, 0, "Unknown", null);

    public IReadOnlyList<DiagnosticEventItem> Errors { get; init; } =
        Array.Empty<DiagnosticEventItem>();

    public IReadOnlyList<DiagnosticEventItem> Warnings { get; init; } =
        Array.Empty<DiagnosticEventItem>();

    public IReadOnlyList<DiagnosticEventItem> Crashes { get; init; } =
        Array.Empty<DiagnosticEventItem>();

    public IReadOnlyList<DriverIssueItem> DriverIssues { get; init; } =
        Array.Empty<DriverIssueItem>();

    public IReadOnlyList<ReliabilityDay> Reliability { get; init; } =
        Array.Empty<ReliabilityDay>();

    public IReadOnlyList<StartupItem> StartupItems { get; init; } =
        Array.Empty<StartupItem>();

    public IReadOnlyList<StorageHealthItem> StorageHealth { get; init; } =
        Array.Empty<StorageHealthItem>();

    public NetworkHealthSnapshot Network { get; init; } =
        new("Unknown", "Unknown", "Unknown", "Unknown", "Unknown", "Unknown");

    public IReadOnlyList<ServiceHealthItem> Services { get; init; } =
        Array.Empty<ServiceHealthItem>();

    /// <summary>
    /// These counts are set separately from the lists above; nothing here ties them to the list
    /// lengths.
    /// </summary>
    public int ErrorCount7Days { get; init; }

    public int WarningCount7Days { get; init; }

    public int CrashCount7Days { get; init; }
}
