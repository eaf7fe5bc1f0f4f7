/*
 * Turns a DiagnosticSnapshot into a report string in Markdown, plain text or, through
 * DiagnosticHealthService.ToJson, JSON. ToMarkdown and ToPlainText walk the snapshot in a fixed
 * section order. Each calls DiagnosticHealthService.Evaluate once, for the overall, storage and
 * service summaries, and uses its count and percent formatters. Before each section they check the
 * matching state in snapshot.Probes, and both go through ProbeNoticeText so the "incomplete" and
 * "unavailable" wording is the same in either format. Markdown escapes free-text values through
 * MarkdownCell or MarkdownInline, plain text writes them as they are, and both list at most 30
 * events per category.
 */
using System.Linq;
using System.Text;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Export;

public static class DiagnosticReportBuilder
{
    /// <summary>
    /// Both comparisons ignore case, so ".JSON" gives JSON and ".Txt" gives plain text; any other
    /// extension, including null or empty, falls through to Markdown.
    /// </summary>
    public static string ForFileExtension(DiagnosticSnapshot snapshot, string extension) =>
        string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase)
            ? DiagnosticHealthService.ToJson(snapshot)
            : string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)
                ? ToPlainText(snapshot)
                : ToMarkdown(snapshot);

    public static string ToMarkdown(DiagnosticSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# WinSight Diagnostics");
        sb.AppendLine();
        // The two trailing spaces are a Markdown hard line break, so the next blockquote line
        // renders on its own line instead of joining this one.
        sb.AppendLine($"> Captured: {snapshot.CapturedAt:yyyy-MM-dd HH:mm:ss zzz}  ");
        sb.AppendLine("> Local, read-only snapshot. Data stays on this PC unless the report is shared.");
        sb.AppendLine();
        sb.AppendLine("## Overview");
        sb.AppendLine();
        sb.AppendLine("| Signal | Result |");
        sb.AppendLine("| --- | --- |");
        var probes = snapshot.Probes;
        // The local function captures the event-log probe state, so every reliability cell below
        // is formatted against that state instead of passing it each time.
        string Cell(int count) => DiagnosticHealthService.FormatCount(count, probes.EventLogs);
        var health = DiagnosticHealthService.Evaluate(snapshot);
        sb.AppendLine($"| Overall | {DiagnosticHealthService.SeverityLabel(health.Overall)} |");
        sb.AppendLine($"| Crashes (7 days) | {DiagnosticHealthService.FormatCount(snapshot.CrashCount7Days, probes.EventLogs)} |");
        sb.AppendLine($"| Errors (7 days) | {DiagnosticHealthService.FormatCount(snapshot.ErrorCount7Days, probes.EventLogs)} |");
        sb.AppendLine($"| Warnings (7 days) | {DiagnosticHealthService.FormatCount(snapshot.WarningCount7Days, probes.EventLogs)} |");
        // Unlike the three event counts above, the driver count is formatted against the driver
        // probe, not the event-log probe.
        sb.AppendLine($"| Driver issues | {DiagnosticHealthService.FormatCount(snapshot.DriverIssues.Count, probes.Drivers)} |");
        sb.AppendLine($"| Storage health | {health.Storage.Summary} |");
        sb.AppendLine($"| Core services | {health.Services.Summary} |");
        sb.AppendLine();
        sb.AppendLine("## Performance Snapshot");
        sb.AppendLine();
        sb.AppendLine("| Metric | Value |");
        sb.AppendLine("| --- | --- |");
        sb.AppendLine($"| CPU | {DiagnosticHealthService.FormatPercent(snapshot.Performance.CpuPercent)} |");
        sb.AppendLine($"| Memory | {DiagnosticHealthService.FormatPercent(snapshot.Performance.MemoryUsedPercent)} ({snapshot.Performance.MemoryUsedGiB:0.0}/{snapshot.Performance.MemoryTotalGiB:0.0} GiB) |");
        sb.AppendLine($"| Disk active | {DiagnosticHealthService.FormatPercent(snapshot.Performance.DiskActivePercent)} |");
        sb.AppendLine($"| Disk throughput | {snapshot.Performance.DiskReadWriteMBps:0.0} MB/s |");
        sb.AppendLine($"| Processes | {snapshot.Performance.ProcessCount} |");
        sb.AppendLine($"| Top memory process | {MarkdownCell(snapshot.Performance.TopMemoryProcess)} ({snapshot.Performance.TopMemoryProcessMiB:0} MiB) |");
        sb.AppendLine();
        sb.AppendLine("## Reliability - Last 7 Days");
        sb.AppendLine();
        AppendProbeNotice(sb, probes.EventLogs, "Event log data");
        // A Partial probe still renders the table under its notice; only Unavailable leaves the
        // notice as the section's sole text.
        if (probes.EventLogs != ProbeState.Unavailable)
        {
            sb.AppendLine("| Day | Crashes | Errors | Warnings |");
            sb.AppendLine("| --- | ---: | ---: | ---: |");
            foreach (var point in snapshot.Reliability)
                sb.AppendLine($"| {point.Date:yyyy-MM-dd} | {Cell(point.Crashes)} | {Cell(point.Errors)} | {Cell(point.Warnings)} |");
        }
        sb.AppendLine();
        AppendMarkdownEvents(sb, "Latest Crashes", snapshot.Crashes, probes.EventLogs);
        AppendMarkdownEvents(sb, "Latest Errors", snapshot.Errors, probes.EventLogs);
        AppendMarkdownEvents(sb, "Latest Warnings", snapshot.Warnings, probes.EventLogs);

        sb.AppendLine("## Driver Issues");
        sb.AppendLine();
        AppendProbeNotice(sb, probes.Drivers, "Driver scan data");
        // With an empty list, the "no problems" line is written only when the probe is Available,
        // so under Partial or Unavailable the notice above is the only text and missing data is
        // not shown as a clean result.
        if (snapshot.DriverIssues.Count == 0)
        {
            if (probes.Drivers == ProbeState.Available)
                sb.AppendLine("No Device Manager driver problems detected.");
        }
        else
        {
            sb.AppendLine("| Device | Class | Code | Details |");
            sb.AppendLine("| --- | --- | ---: | --- |");
            foreach (var item in snapshot.DriverIssues)
                sb.AppendLine($"| {MarkdownCell(item.Name)} | {MarkdownCell(item.DeviceClass)} | {item.ErrorCode} | {MarkdownCell(item.ErrorText)} |");
        }
        sb.AppendLine();
        sb.AppendLine("## Startup Apps");
        sb.AppendLine();
        AppendProbeNotice(sb, probes.StartupItems, "Startup data");
        if (snapshot.StartupItems.Count == 0)
        {
            if (probes.StartupItems == ProbeState.Available)
                sb.AppendLine("No startup entries detected.");
        }
        else
        {
            sb.AppendLine("| Name | Source | Command |");
            sb.AppendLine("| --- | --- | --- |");
            foreach (var item in snapshot.StartupItems)
                sb.AppendLine($"| {MarkdownCell(item.Name)} | {MarkdownCell(item.Source)} | {MarkdownCell(item.Command)} |");
        }
        sb.AppendLine();
        sb.AppendLine("## Storage Health");
        sb.AppendLine();
        AppendProbeNotice(sb, probes.Storage, "Disk health data");
        if (snapshot.StorageHealth.Count == 0)
        {
            // Unlike drivers and startup, an empty storage list always prints this line, even when
            // the probe is Available, so with an Unavailable probe both the notice and this line
            // appear.
            sb.AppendLine("Physical disk health is unavailable. Status: Unknown.");
        }
        else
        {
            sb.AppendLine("| Disk | Media | Size | Health | Operational status |");
            sb.AppendLine("| --- | --- | ---: | --- | --- |");
            foreach (var item in snapshot.StorageHealth)
                sb.AppendLine($"| {MarkdownCell(item.Name)} | {MarkdownCell(item.MediaType)} | {(item.SizeGiB is { } size ? $"{size:0} GiB" : "Unknown")} | {MarkdownCell(item.Health)} | {MarkdownCell(item.OperationalStatus)} |");
        }
        sb.AppendLine();
        sb.AppendLine("## Network Health");
        sb.AppendLine();
        AppendProbeNotice(sb, probes.Network, "Network data");
        // The network and services tables are written whatever the probe state, so under
        // Unavailable they follow the notice with whatever values the snapshot holds.
        sb.AppendLine("| Property | Value |");
        sb.AppendLine("| --- | --- |");
        sb.AppendLine($"| Adapter | {MarkdownCell(snapshot.Network.Adapter)} |");
        sb.AppendLine($"| Status | {MarkdownCell(snapshot.Network.Status)} |");
        sb.AppendLine($"| IP address | {MarkdownCell(snapshot.Network.IpAddress)} |");
        sb.AppendLine($"| Gateway | {MarkdownCell(snapshot.Network.Gateway)} |");
        sb.AppendLine($"| DNS | {MarkdownCell(snapshot.Network.DnsServers)} |");
        sb.AppendLine($"| Link speed | {MarkdownCell(snapshot.Network.LinkSpeed)} |");
        sb.AppendLine();
        sb.AppendLine("## Important Windows Services");
        sb.AppendLine();
        AppendProbeNotice(sb, probes.Services, "Service data");
        sb.AppendLine("| Service | Name | State | Start mode |");
        sb.AppendLine("| --- | --- | --- | --- |");
        foreach (var item in snapshot.Services)
            sb.AppendLine($"| {MarkdownCell(item.DisplayName)} | {MarkdownCell(item.Name)} | {MarkdownCell(item.State)} | {MarkdownCell(item.StartMode)} |");
        return sb.ToString();
    }

    /// <summary>
    /// Available, and any state not listed, yields null, which means no notice.
    /// </summary>
    private static string? ProbeNoticeText(ProbeState state, string subject) => state switch
    {
        ProbeState.Partial => $"{subject} incomplete.",
        ProbeState.Unavailable => $"{subject} unavailable. Status: Unknown.",
        _ => null,
    };

    /// <summary>
    /// The blank line after the notice keeps it a separate paragraph from the table or list that
    /// follows.
    /// </summary>
    private static void AppendProbeNotice(StringBuilder sb, ProbeState state, string subject)
    {
        var note = ProbeNoticeText(state, subject);
        if (note is null) return;
        sb.AppendLine(note);
        sb.AppendLine();
    }

    private static void AppendMarkdownEvents(StringBuilder sb, string title, IReadOnlyList<DiagnosticEventItem> events, ProbeState state)
    {
        sb.AppendLine($"## {title}");
        sb.AppendLine();
        AppendProbeNotice(sb, state, "Event log data");
        // The blank line and early return keep spacing the same as the non-empty path, which also
        // ends with a blank line.
        if (events.Count == 0)
        {
            if (state == ProbeState.Available)
                sb.AppendLine("None detected in this snapshot.");
            sb.AppendLine();
            return;
        }

        // Only the first 30 events in list order are written; the rest are dropped without a
        // marker.
        foreach (var item in events.Take(30))
        {
            // The trailing two spaces force a line break, and the two-space indent on the next
            // line keeps the log and message inside the same list item.
            sb.AppendLine($"- **{item.Time:yyyy-MM-dd HH:mm:ss} · {MarkdownInline(item.Source)} · Event {item.EventId}**  ");
            sb.AppendLine($"  {MarkdownInline(item.Log)} — {MarkdownInline(item.Message)}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Blank values become an em dash; pipes are escaped so they do not open a new column, and
    /// CR/LF become spaces because a newline would end the table row, e.g. "a|b\nc" becomes "a\|b
    /// c".
    /// </summary>
    private static string MarkdownCell(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "—";
        return value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Backslashes are doubled before backticks are escaped, so the backslashes added for backticks
    /// are not doubled again, e.g. "C:\x`y" becomes "C:\\x\`y"; pipes are left alone because this
    /// text goes into list items, not tables.
    /// </summary>
    private static string MarkdownInline(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "—";
        return value.Replace("\\", "\\\\").Replace("`", "\\`").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    public static string ToPlainText(DiagnosticSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WinSight Diagnostics");
        // The round-trip "O" format is machine-parsable, unlike the readable pattern the Markdown
        // header uses.
        sb.AppendLine($"Captured: {snapshot.CapturedAt:O}");
        var probes = snapshot.Probes;
        string Count(int count) => DiagnosticHealthService.FormatCount(count, probes.EventLogs);
        var health = DiagnosticHealthService.Evaluate(snapshot);
        sb.AppendLine($"Overall: {DiagnosticHealthService.SeverityLabel(health.Overall)}");
        sb.AppendLine($"Storage health: {health.Storage.Summary}");
        sb.AppendLine($"Core services: {health.Services.Summary}");
        sb.AppendLine();
        sb.AppendLine("PERFORMANCE");
        sb.AppendLine($"CPU: {DiagnosticHealthService.FormatPercent(snapshot.Performance.CpuPercent)}");
        sb.AppendLine($"Memory: {DiagnosticHealthService.FormatPercent(snapshot.Performance.MemoryUsedPercent)} ({snapshot.Performance.MemoryUsedGiB:0.0}/{snapshot.Performance.MemoryTotalGiB:0.0} GiB)");
        sb.AppendLine($"Disk active: {DiagnosticHealthService.FormatPercent(snapshot.Performance.DiskActivePercent)}");
        sb.AppendLine($"Disk throughput: {snapshot.Performance.DiskReadWriteMBps:0.0} MB/s");
        sb.AppendLine($"Processes: {snapshot.Performance.ProcessCount}");
        sb.AppendLine($"Top memory process: {snapshot.Performance.TopMemoryProcess} ({snapshot.Performance.TopMemoryProcessMiB:0} MiB)");
        sb.AppendLine();
        // The plain-text report has no per-day reliability table and no "none detected" lines; an
        // empty category shows only its heading.
        sb.AppendLine($"LAST 7 DAYS: crashes {Count(snapshot.CrashCount7Days)}, errors {Count(snapshot.ErrorCount7Days)}, warnings {Count(snapshot.WarningCount7Days)}");
        AppendTextNotice(sb, probes.EventLogs, "Event log data");
        // AppendEvents takes no probe state, so the single event-log notice above stands for all
        // three categories.
        AppendEvents(sb, "CRASHES", snapshot.Crashes);
        AppendEvents(sb, "ERRORS", snapshot.Errors);
        AppendEvents(sb, "WARNINGS", snapshot.Warnings);
        sb.AppendLine();
        sb.AppendLine("DRIVER ISSUES");
        AppendTextNotice(sb, probes.Drivers, "Driver scan data");
        // Values are written as-is, with no escaping or em-dash substitution, so a null field
        // renders as empty text between the separators.
        foreach (var item in snapshot.DriverIssues)
            sb.AppendLine($"- {item.Name} | {item.DeviceClass} | Code {item.ErrorCode} | {item.ErrorText}");
        sb.AppendLine();
        sb.AppendLine("STORAGE HEALTH");
        AppendTextNotice(sb, probes.Storage, "Disk health data");
        foreach (var item in snapshot.StorageHealth)
            sb.AppendLine($"- {item.Name} | {item.MediaType} | {item.Health} | {item.OperationalStatus} | {(item.SizeGiB is { } size ? $"{size:0} GiB" : "Unknown")}");
        sb.AppendLine();
        sb.AppendLine("NETWORK");
        AppendTextNotice(sb, probes.Network, "Network data");
        sb.AppendLine($"- {snapshot.Network.Adapter} | {snapshot.Network.Status} | IP {snapshot.Network.IpAddress} | Gateway {snapshot.Network.Gateway} | DNS {snapshot.Network.DnsServers} | {snapshot.Network.LinkSpeed}");
        sb.AppendLine();
        sb.AppendLine("STARTUP");
        AppendTextNotice(sb, probes.StartupItems, "Startup data");
        foreach (var item in snapshot.StartupItems)
            sb.AppendLine($"- {item.Name} | {item.Source} | {item.Command}");
        sb.AppendLine();
        sb.AppendLine("SERVICES");
        AppendTextNotice(sb, probes.Services, "Service data");
        foreach (var item in snapshot.Services)
            sb.AppendLine($"- {item.DisplayName} ({item.Name}) | {item.State} | {item.StartMode}");
        return sb.ToString();
    }

    /// <summary>
    /// Unlike AppendProbeNotice, no blank line follows, because plain-text sections are one line
    /// per item.
    /// </summary>
    private static void AppendTextNotice(StringBuilder sb, ProbeState state, string subject)
    {
        var note = ProbeNoticeText(state, subject);
        if (note is not null)
            sb.AppendLine(note);
    }

    private static void AppendEvents(StringBuilder sb, string title, IReadOnlyList<DiagnosticEventItem> events)
    {
        // The leading blank line separates each event category from the one before.
        sb.AppendLine();
        sb.AppendLine(title);
        foreach (var item in events.Take(30))
            sb.AppendLine($"- {item.Time:O} | {item.Log} | {item.Source} | {item.EventId} | {item.Message}");
    }
}
