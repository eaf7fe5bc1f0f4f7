/*
 * Bundles one capture of machine diagnostics into a single object whose properties can be set only
 * during initialization. Every collection defaults to an empty array and both nested records
 * default to placeholder instances, so a partly filled snapshot exposes no null members.
 */
using At.Dorsazo.WinSight.Models;

namespace WinSightCs.Models;

public sealed class DiagnosticSnapshot
{
    /// <summary>
    /// Defaults to local time, not UTC, at the moment of construction when the initializer leaves
    /// it unset.
    /// </summary>
    public DateTime CapturedAt { get; init; } = DateTime.Now;
    public PerformanceSnapshot Performance { get; init; } = new(null, null, null, null, null, null, 0, "Unknown", null);
    public IReadOnlyList<DiagnosticEventItem> Errors { get; init; } = Array.Empty<DiagnosticEventItem>();
    public IReadOnlyList<DiagnosticEventItem> Warnings { get; init; } = Array.Empty<DiagnosticEventItem>();
    public IReadOnlyList<DiagnosticEventItem> Crashes { get; init; } = Array.Empty<DiagnosticEventItem>();
    public IReadOnlyList<DriverIssueItem> DriverIssues { get; init; } = Array.Empty<DriverIssueItem>();
    public IReadOnlyList<ReliabilityDay> Reliability { get; init; } = Array.Empty<ReliabilityDay>();
    public IReadOnlyList<StartupItem> StartupItems { get; init; } = Array.Empty<StartupItem>();
    public IReadOnlyList<StorageHealthItem> StorageHealth { get; init; } = Array.Empty<StorageHealthItem>();
    public NetworkHealthSnapshot Network { get; init; } = new("Unknown", "Unknown", "Unknown", "Unknown", "Unknown", "Unknown");
    public IReadOnlyList<ServiceHealthItem> Services { get; init; } = Array.Empty<ServiceHealthItem>();
    /// <summary>
    /// The three seven-day counts default to zero and are set on their own; nothing here derives
    /// them from the lengths of the lists above.
    /// </summary>
    public int ErrorCount7Days { get; init; }
    public int WarningCount7Days { get; init; }
    public int CrashCount7Days { get; init; }
}
