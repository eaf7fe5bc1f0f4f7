/*
 * Builds part of the main window's diagnostics and home views, plus the data behind them: a card
 * grid of core Windows services, a footer that opens the Repair page, clipboard and file export of
 * a redacted diagnostic snapshot, and Markdown and plain-text renderings of a snapshot. It also
 * fills the shared MachineInfo in _info through a chain of background stages. Each stage works on
 * a clone, so a failed stage leaves the last good data in place. _systemInfoGate keeps the
 * progressive load and single-area refreshes from overlapping, while _systemInfoLoading and
 * _systemInfoLoadStage carry progress to the page refresh. A full scan runs the progressive load,
 * then evaluates health results and shows them in a popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;
namespace At.Dorsazo.WinSight;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a summary line plus one tile per service. The summary counts services that are
    /// expected to run but whose State is not "Running" (compared case-insensitively). For example,
    /// two expected services reporting "Stopped" give "2 core service issue(s) detected." in the
    /// attention brush. Services not expected to run never count, whatever their state.
    /// </summary>
    private Border BuildServicesCard(IReadOnlyList<ServiceHealthItem> services)
    {
        var panel = new StackPanel();
        var unhealthy = services.Count(service => service.ExpectedRunning &&
            !service.State.Equals("Running", StringComparison.OrdinalIgnoreCase));
        panel.Children.Add(new TextBlock
        {
            Text = unhealthy == 0 ? T("Core services look normal.") : $"{unhealthy} {T("core service issue(s) detected.")}",
            Foreground = unhealthy == 0 ? HealthBrush(HealthSeverity.Good) : HealthBrush(HealthSeverity.Attention),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // The column count is read from ActualWidth once, when the card is built: 1060 or narrower
        // gives 2 columns, anything wider gives 4. A resize does not change it until the card is
        // rebuilt.
        var grid = new UniformGrid
        {
            Columns = ActualWidth <= 1060 ? 2 : 4
        };
        foreach (var service in services)
        {
            // Uses the same rule as the summary count, so every tile drawn in the attention colour
            // is one of the counted issues.
            var healthy = !service.ExpectedRunning ||
                service.State.Equals("Running", StringComparison.OrdinalIgnoreCase);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = service.DisplayName,
                Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"{service.State} · {service.StartMode}",
                Foreground = healthy ? ThemeBrush("SecondaryTextBrush", "#D4DDD8") : HealthBrush(HealthSeverity.Attention),
                FontSize = 11.5,
                Margin = new Thickness(0, 3, 0, 0)
            });
            grid.Children.Add(new Border
            {
                Background = ThemeBrush("InputBackgroundBrush", "#2B3033"),
                BorderBrush = ThemeBrush("CardBorderBrush", "#4E585D"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11),
                Margin = new Thickness(4),
                Child = stack
            });
        }
        panel.Children.Add(grid);
        return Card(panel);
    }

    private Border BuildDiagnosticsRepairFooter(DiagnosticSnapshot snapshot)
    {
        var grid = new Grid();
        // The star column gives the text all the width the button does not need, and the Auto
        // column sizes to the button.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        text.Children.Add(new TextBlock
        {
            Text = T("Need to fix something?"),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("PrimaryTextBrush", "#F3F7F4")
        });
        text.Children.Add(new TextBlock
        {
            Text = T("Open Repair for guided checks and fixes related to the issues you found here."),
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            FontSize = 11.8,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        // CapturedAt uses the "G" format, so the date and time follow the current culture.
        text.Children.Add(new TextBlock
        {
            Text = $"{T("Snapshot")}: {snapshot.CapturedAt:G}  •  {T("Read-only")}  •  {T("Data stays on this PC unless you export it.")}",
            Foreground = ThemeBrush("SecondaryTextBrush", "#D4DDD8"),
            FontSize = 10.8,
            Margin = new Thickness(0, 7, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(text);

        var button = new Button
        {
            Content = T("Open Repair"),
            MinWidth = 136,
            Height = 38,
            Padding = new Thickness(18, 0, 18, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyPrimaryButtonStyle(button);
        // Set after ApplyPrimaryButtonStyle, so the zero margin replaces any margin that call
        // assigns.
        button.Margin = new Thickness(0);
        // Nav index 4 is where this footer sends the user. Reordering the Nav items changes the
        // page this button opens.
        button.Click += (_, _) => Nav.SelectedIndex = 4;
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        var card = Card(grid);
        card.Margin = new Thickness(0, 12, 0, 10);
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        return card;
    }

    private void CopyDiagnosticReport()
    {
        // Copy and export do nothing until a diagnostic snapshot exists. Both share the model's
        // snapshot with the user, computer, network and device identifiers redacted.
        if (_diagnosticsModel.Snapshot is not { } snapshot) return;
        try
        {
            Clipboard.SetText(Export.DiagnosticReportBuilder.ToPlainText(Export.DiagnosticRedactor.Redact(snapshot)));
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Could not copy diagnostic report: " + ex.Message);
            MessageBox.Show(T("Could not copy the diagnostic report."), T("Diagnostics"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The output format follows the extension of the chosen file name, not the selected filter. A
    /// name typed as report.json therefore gets the JSON builder even with the Markdown filter
    /// selected.
    /// </summary>
    private void ExportDiagnosticReport()
    {
        if (_diagnosticsModel.Snapshot is not { } snapshot) return;
        var dialog = new SaveFileDialog
        {
            Title = T("Export diagnostic report"),
            FileName = $"WinSight-Diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.md",
            DefaultExt = ".md",
            AddExtension = true,
            Filter = "Markdown report (*.md)|*.md|JSON report (*.json)|*.json|Text report (*.txt)|*.txt",
            FilterIndex = 1
        };
        // ShowDialog returns a nullable bool. A cancel or a closed dialog gives false or null, and
        // nothing is written.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var extension = Path.GetExtension(dialog.FileName);
            var content = Export.DiagnosticReportBuilder.ForFileExtension(Export.DiagnosticRedactor.Redact(snapshot), extension);
            // Encoding.UTF8 makes File.WriteAllText write a UTF-8 byte order mark at the start of
            // the file.
            File.WriteAllText(dialog.FileName, content, Encoding.UTF8);
            MessageBox.Show(T("Saved to:") + "\n" + dialog.FileName, T("Diagnostics"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Diagnostic report export failed", ex);
            MessageBox.Show(T("The diagnostic report could not be saved."), T("Diagnostics"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Emits the Markdown sections in a fixed order: overview counts, performance, daily
    /// reliability, the three event lists, drivers, startup apps, storage, network and services.
    /// Text from the snapshot goes through MarkdownCell in tables and MarkdownInline in lists.
    /// Numbers and dates are formatted in place.
    /// </summary>
    private static string BuildDiagnosticMarkdownReport(DiagnosticSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# WinSight Diagnostics");
        sb.AppendLine();
        // The two trailing spaces force a Markdown line break inside the quote block.
        sb.AppendLine($"> Captured: {snapshot.CapturedAt:yyyy-MM-dd HH:mm:ss zzz}  ");
        sb.AppendLine("> Local, read-only snapshot. Data stays on this PC unless the report is shared.");
        sb.AppendLine();
        sb.AppendLine("## Overview");
        sb.AppendLine();
        sb.AppendLine("| Signal | Result |");
        sb.AppendLine("| --- | --- |");
        // These totals are 7-day counts, while the event sections list at most 30 entries each, so
        // a count can exceed the entries shown.
        sb.AppendLine($"| Crashes (7 days) | {snapshot.CrashCount7Days} |");
        sb.AppendLine($"| Errors (7 days) | {snapshot.ErrorCount7Days} |");
        sb.AppendLine($"| Warnings (7 days) | {snapshot.WarningCount7Days} |");
        sb.AppendLine($"| Driver issues | {snapshot.DriverIssues.Count} |");
        sb.AppendLine();
        sb.AppendLine("## Performance Snapshot");
        sb.AppendLine();
        sb.AppendLine("| Metric | Value |");
        sb.AppendLine("| --- | --- |");
        sb.AppendLine($"| CPU | {Percent(snapshot.Performance.CpuPercent)} |");
        sb.AppendLine($"| Memory | {Percent(snapshot.Performance.MemoryUsedPercent)} ({snapshot.Performance.MemoryUsedGiB:0.0}/{snapshot.Performance.MemoryTotalGiB:0.0} GiB) |");
        sb.AppendLine($"| Disk active | {Percent(snapshot.Performance.DiskActivePercent)} |");
        sb.AppendLine($"| Disk throughput | {snapshot.Performance.DiskReadWriteMBps:0.0} MB/s |");
        sb.AppendLine($"| Processes | {snapshot.Performance.ProcessCount} |");
        sb.AppendLine($"| Top memory process | {MarkdownCell(snapshot.Performance.TopMemoryProcess)} ({snapshot.Performance.TopMemoryProcessMiB:0} MiB) |");
        sb.AppendLine();

        sb.AppendLine("## Reliability - Last 7 Days");
        sb.AppendLine();
        sb.AppendLine("| Day | Crashes | Errors | Warnings |");
        // A "---:" separator right-aligns the numeric columns.
        sb.AppendLine("| --- | ---: | ---: | ---: |");
        // Rows appear in the snapshot's order. An empty list leaves only the table header.
        foreach (var day in snapshot.Reliability)
        {
            sb.AppendLine($"| {day.Date:yyyy-MM-dd} | {day.Crashes} | {day.Errors} | {day.Warnings} |");
        }
        sb.AppendLine();

        AppendMarkdownEvents(sb, "Latest Crashes", snapshot.Crashes);
        AppendMarkdownEvents(sb, "Latest Errors", snapshot.Errors);
        AppendMarkdownEvents(sb, "Latest Warnings", snapshot.Warnings);
        sb.AppendLine("## Driver Issues");
        sb.AppendLine();
        // Empty driver, startup and storage lists each print a sentence instead of an empty table.
        if (snapshot.DriverIssues.Count == 0)
        {
            sb.AppendLine("No Device Manager driver problems detected.");
        }
        else
        {
            sb.AppendLine("| Device | Class | Code | Details |");
            sb.AppendLine("| --- | --- | ---: | --- |");
            foreach (var item in snapshot.DriverIssues)
            {
                sb.AppendLine($"| {MarkdownCell(item.Name)} | {MarkdownCell(item.DeviceClass)} | {item.ErrorCode} | {MarkdownCell(item.ErrorText)} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Startup Apps");
        sb.AppendLine();
        if (snapshot.StartupItems.Count == 0)
        {
            sb.AppendLine("No startup entries detected.");
        }
        else
        {
            sb.AppendLine("| Name | Source | Command |");
            sb.AppendLine("| --- | --- | --- |");
            foreach (var item in snapshot.StartupItems)
            {
                sb.AppendLine($"| {MarkdownCell(item.Name)} | {MarkdownCell(item.Source)} | {MarkdownCell(item.Command)} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Storage Health");
        sb.AppendLine();
        if (snapshot.StorageHealth.Count == 0)
        {
            sb.AppendLine("Physical disk health is unavailable.");
        }
        else
        {
            sb.AppendLine("| Disk | Media | Size | Health | Operational status |");
            sb.AppendLine("| --- | --- | ---: | --- | --- |");
            foreach (var disk in snapshot.StorageHealth)
            {
                // SizeGiB is nullable: null prints "Unknown", and 931.6 prints "932 GiB" because
                // the "0" format drops the decimals.
                var size = disk.SizeGiB is { } gib ? $"{gib:0} GiB" : "Unknown";
                sb.AppendLine($"| {MarkdownCell(disk.Name)} | {MarkdownCell(disk.MediaType)} | {size} | {MarkdownCell(disk.Health)} | {MarkdownCell(disk.OperationalStatus)} |");
            }
        }
        sb.AppendLine();

        sb.AppendLine("## Network Health");
        sb.AppendLine();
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
        sb.AppendLine("| Service | Name | State | Start mode |");
        sb.AppendLine("| --- | --- | --- | --- |");
        // Services always get a table, even when empty, unlike the driver, startup and storage
        // sections.
        foreach (var service in snapshot.Services)
        {
            sb.AppendLine($"| {MarkdownCell(service.DisplayName)} | {MarkdownCell(service.Name)} | {MarkdownCell(service.State)} | {MarkdownCell(service.StartMode)} |");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lists at most the first 30 events in list order, or a placeholder sentence when there are
    /// none. Each entry spans two lines: a bold heading ending in two spaces for a line break, then
    /// an indented log and message that stay inside the same list item.
    /// </summary>
    private static void AppendMarkdownEvents(StringBuilder sb, string title, IReadOnlyList<DiagnosticEventItem> events)
    {
        sb.AppendLine($"## {title}");
        sb.AppendLine();
        if (events.Count == 0)
        {
            sb.AppendLine("None detected in this snapshot.");
            sb.AppendLine();
            return;
        }
        foreach (var eventItem in events.Take(30))
        {
            sb.AppendLine($"- **{eventItem.Time:yyyy-MM-dd HH:mm:ss} · {MarkdownInline(eventItem.Source)} · Event {eventItem.EventId}**  ");
            sb.AppendLine($"  {MarkdownInline(eventItem.Log)} — {MarkdownInline(eventItem.Message)}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Null or whitespace becomes an em dash, so a cell is never blank. Pipes are escaped so they
    /// don't split the row into extra columns. Line breaks become spaces because a table row must
    /// stay on one line. For example, "a|b" followed by a newline and "c" becomes "a\|b c".
    /// </summary>
    private static string MarkdownCell(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        return value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    private static string MarkdownInline(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        // Backslashes are escaped before backticks. Reversed, the backslash added in front of each
        // backtick would itself be doubled. For example, C:\x `y` becomes C:\\x \`y\`. Pipes are
        // left alone here because these strings are not in table cells.
        return value.Replace("\\", "\\\\").Replace("`", "\\`").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// A plain-text version of the same snapshot with no escaping. The capture time uses the
    /// round-trip "O" format. Empty lists print only their heading, and values are written exactly
    /// as stored.
    /// </summary>
    private static string BuildDiagnosticTextReport(DiagnosticSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WinSight Diagnostics");
        sb.AppendLine($"Captured: {snapshot.CapturedAt:O}");
        sb.AppendLine();
        sb.AppendLine("PERFORMANCE");
        sb.AppendLine($"CPU: {Percent(snapshot.Performance.CpuPercent)}");
        sb.AppendLine($"Memory: {Percent(snapshot.Performance.MemoryUsedPercent)} ({snapshot.Performance.MemoryUsedGiB:0.0}/{snapshot.Performance.MemoryTotalGiB:0.0} GiB)");
        sb.AppendLine($"Disk active: {Percent(snapshot.Performance.DiskActivePercent)}");
        sb.AppendLine($"Disk throughput: {snapshot.Performance.DiskReadWriteMBps:0.0} MB/s");
        sb.AppendLine($"Processes: {snapshot.Performance.ProcessCount}");
        sb.AppendLine($"Top memory process: {snapshot.Performance.TopMemoryProcess} ({snapshot.Performance.TopMemoryProcessMiB:0} MiB)");
        sb.AppendLine();
        // The 7-day totals appear on one line ahead of the event lists, which are capped at 30
        // entries each.
        sb.AppendLine($"LAST 7 DAYS: {snapshot.CrashCount7Days} crashes, {snapshot.ErrorCount7Days} errors, {snapshot.WarningCount7Days} warnings");
        AppendEvents(sb, "CRASHES", snapshot.Crashes);
        AppendEvents(sb, "ERRORS", snapshot.Errors);
        AppendEvents(sb, "WARNINGS", snapshot.Warnings);
        sb.AppendLine();
        sb.AppendLine("DRIVER ISSUES");
        foreach (var item in snapshot.DriverIssues)
            sb.AppendLine($"- {item.Name} | {item.DeviceClass} | Code {item.ErrorCode} | {item.ErrorText}");
        sb.AppendLine();
        sb.AppendLine("STORAGE HEALTH");
        foreach (var disk in snapshot.StorageHealth)
            sb.AppendLine($"- {disk.Name} | {disk.MediaType} | {disk.Health} | {disk.OperationalStatus} | {disk.SizeGiB:0} GiB");
        sb.AppendLine();
        sb.AppendLine("NETWORK");
        sb.AppendLine($"- {snapshot.Network.Adapter} | {snapshot.Network.Status} | IP {snapshot.Network.IpAddress} | Gateway {snapshot.Network.Gateway} | DNS {snapshot.Network.DnsServers} | {snapshot.Network.LinkSpeed}");
        sb.AppendLine();
        sb.AppendLine("STARTUP");
        foreach (var item in snapshot.StartupItems)
            sb.AppendLine($"- {item.Name} | {item.Source} | {item.Command}");
        sb.AppendLine();
        sb.AppendLine("SERVICES");
        foreach (var service in snapshot.Services)
            sb.AppendLine($"- {service.DisplayName} ({service.Name}) | {service.State} | {service.StartMode}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a blank line and the title, then up to 30 events in list order, one per line with
    /// pipe-separated fields and the raw message.
    /// </summary>
    private static void AppendEvents(StringBuilder sb, string title, IReadOnlyList<DiagnosticEventItem> events)
    {
        sb.AppendLine();
        sb.AppendLine(title);
        foreach (var item in events.Take(30))
            sb.AppendLine($"- {item.Time:O} | {item.Log} | {item.Source} | {item.EventId} | {item.Message}");
    }

    /// <summary>
    /// Null gives "Unknown". Otherwise the value is rounded to a whole number, so 37.6 becomes
    /// "38%".
    /// </summary>
    private static string Percent(double? value) => value is { } percent ? $"{percent:0}%" : "Unknown";
    private static string PerformanceHint(double? value, double attention, double high)
    {
        if (value is not { } percent) return "Usage unavailable";
        // The high threshold is checked first, and both thresholds are inclusive. With attention
        // 70 and high 90: 95 gives "High load", 75 gives "Elevated load", 50 gives the normal
        // text, and null gives "Usage unavailable".
        return percent >= high ? "High load" : percent >= attention ? "Elevated load" : "Current load looks normal";
    }
    /// <summary>
    /// Keeps max−1 characters plus an ellipsis, so the result is exactly max long. For example,
    /// "Background Service" with max 10 becomes "Backgroun…". When max is below 1, any non-empty
    /// value becomes just "…".
    /// </summary>
    private static string Shorten(string value, int max) => value.Length <= max ? value : value[..Math.Max(0, max - 1)] + "…";

    private async Task LoadSystemInfoProgressivelyAsync()
    {
        // The gate keeps this load from running alongside RefreshHealthAreaAsync or another load,
        // since both replace _info.
        await _systemInfoGate.WaitAsync();
        try
        {
            _systemInfoLoading = true;
            var service = new SystemInfoService();
            _systemInfoLoadStage = "Loading Windows basics...";
            RefreshSystemInfoPageIfVisible();
            // Basics are collected off the UI thread and published at once, so the page has data
            // before the slower stages run. If this call throws, no stage runs and _info keeps
            // whatever it held before.
            var basics = await Task.Run(service.CollectBasics);
            _info = basics;
            RefreshSystemInfoPageIfVisible();

            // Each stage starts from the previous stage's result, so the chain's order decides
            // which data builds on which. A failing stage passes its input through unchanged.
            basics = await LoadSystemInfoStageAsync("Loading activation and licensing...", basics, service.LoadLicensing);
            basics = await LoadSystemInfoStageAsync("Loading hardware and storage...", basics, service.LoadHardware);
            basics = await LoadSystemInfoStageAsync("Loading Windows Update history...", basics, service.LoadWindowsUpdate);
            basics = await LoadSystemInfoStageAsync("Checking pending restart...", basics, service.LoadPendingReboot);
            basics = await LoadSystemInfoStageAsync("Checking recent critical events...", basics, service.LoadCriticalEvents);
            basics = await LoadSystemInfoStageAsync("Checking Windows Firewall...", basics, service.LoadSecurity);
            basics = await LoadSystemInfoStageAsync("Loading storage details...", basics, service.LoadStorageDetails);

            // This success message appears even when single stages failed, because
            // LoadSystemInfoStageAsync handles its own errors. Only a failure outside the stages
            // reaches the catch.
            _systemInfoLoadStage = "System information is up to date.";
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Progressive system information collection failed", ex);
            _systemInfoLoadStage = "Some system information could not be loaded.";
        }
        finally
        {
            // The flag is cleared and the gate released before the last refresh, so the page
            // redraws in its finished state.
            _systemInfoLoading = false;
            _systemInfoGate.Release();
            RefreshSystemInfoPageIfVisible();
        }
    }

    /// <summary>
    /// Runs one loader on the thread pool against a clone of source, then publishes that clone to
    /// _info only if the loader succeeds. On failure it logs, discards the clone with any partial
    /// writes, and returns source, so the next stage continues from the last good data.
    /// </summary>
    private async Task<MachineInfo> LoadSystemInfoStageAsync(
        string stage,
        MachineInfo source,
        Action<MachineInfo> load)
    {
        _systemInfoLoadStage = stage;
        RefreshSystemInfoPageIfVisible();
        var next = source.Clone();
        try
        {
            await Task.Run(() => load(next));
            _info = next;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning($"System information stage '{stage}' failed: {ex.Message}");
            next = source;
        }
        RefreshSystemInfoPageIfVisible();
        return next;
    }

    private void RefreshSystemInfoPageIfVisible()
    {
        // Only Nav pages 0 to 2 show this data. A null Nav is ignored, and any other page skips
        // the redraw.
        if (Nav is null || Nav.SelectedIndex is < 0 or > 2) return;
        // Background callers marshal the refresh to the UI thread without waiting for it. Calls
        // already on the UI thread redraw at once.
        if (Dispatcher.CheckAccess())
            RefreshCurrentPage();
        else
            _ = Dispatcher.InvokeAsync(RefreshCurrentPage);
    }

    private async Task RunFullDiagnosticScanAsync()
    {
        // A second call while a scan is running returns at once, with no queueing.
        if (_healthScanRunning) return;
        _healthScanRunning = true;
        IReadOnlyList<HealthCheckResult>? results = null;
        // Home is redrawn before and after the scan, but only while it is the selected page, so it
        // can show the running state and then the result.
        if (Nav?.SelectedIndex == 0) ShowHome();
        try
        {
            await LoadSystemInfoProgressivelyAsync();
            // Evaluates whatever _info holds once the load returns, including data left from
            // stages that failed. An exception here skips the cache update, leaves results null
            // and suppresses the popup.
            results = SystemHealthService.Evaluate(_info);
            _lastHealthScanResults = results;
            _lastHealthScanAt = DateTime.Now;
        }
        finally
        {
            _healthScanRunning = false;
            if (Nav?.SelectedIndex == 0) ShowHome();
        }
        // The popup opens only after the finally block, when the flag is cleared and Home shows
        // the finished state.
        if (results is not null)
            ShowDiagnosticScanResultsPopup(results);
    }

    /// <summary>
    /// Reloads one health area, chosen by key, into a clone of _info under the same gate as the
    /// progressive load. An unknown key shows the generic message and runs no loader, but still
    /// republishes the clone and clears the cached scan results.
    /// </summary>
    private async Task RefreshHealthAreaAsync(string key)
    {
        await _systemInfoGate.WaitAsync();
        try
        {
            var service = new SystemInfoService();
            // When no info exists yet, the basics are collected here on the calling thread before
            // any background work starts. The clone keeps the current _info unchanged until the
            // refresh succeeds.
            var info = (_info ?? service.CollectBasics()).Clone();
            _systemInfoLoading = true;
            _systemInfoLoadStage = key switch
            {
                "storage" => "Refreshing storage...",
                "updates" => "Refreshing Windows Update history...",
                "reboot" => "Refreshing pending restart status...",
                "activation" => "Refreshing activation...",
                "events" => "Refreshing critical events...",
                "firewall" => "Refreshing Windows Firewall...",
                _ => "Refreshing system information..."
            };
            if (Nav?.SelectedIndex == 0) ShowHome();

            await Task.Run(() =>
            {
                switch (key)
                {
                    // The storage refresh reloads the hardware data as well as the storage
                    // details, in that order.
                    case "storage":
                        service.LoadHardware(info);
                        service.LoadStorageDetails(info);
                        break;
                    case "updates":
                        service.LoadWindowsUpdate(info);
                        break;
                    case "reboot":
                        service.LoadPendingReboot(info);
                        break;
                    case "activation":
                        service.LoadLicensing(info);
                        break;
                    case "events":
                        service.LoadCriticalEvents(info);
                        break;
                    case "firewall":
                        service.LoadSecurity(info);
                        break;
                }
            });
            _info = info;
            // The cached scan results came from older data, so they and their timestamp are
            // cleared once _info changes.
            _lastHealthScanResults = null;
            _lastHealthScanAt = null;
            _systemInfoLoadStage = "System information is up to date.";
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning($"Health check refresh '{key}' failed: {ex.Message}");
            // On failure _info keeps its previous value, because the clone is published only after
            // the loaders finish.
            _systemInfoLoadStage = "Some system information could not be loaded.";
        }
        finally
        {
            _systemInfoLoading = false;
            _systemInfoGate.Release();
            if (Nav?.SelectedIndex == 0) ShowHome();
        }
    }
}
