/*
 * Collects a one-off Windows health report on a background thread. It queries WMI, the registry,
 * startup folders and the process list. Capture runs fixed stages in order (performance, System
 * and Application events from the last seven days, driver problems, startup entries, disks,
 * network, selected services, then a per-day reliability summary), reporting a rising percentage
 * before each stage and checking for cancellation between stages. Every reader catches its own
 * failures, logs a warning through DiagnosticsLog and returns defaults or an empty list, so one
 * unavailable source leaves the rest of the snapshot intact. The three event lists and the
 * reliability days are all derived from a single event read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WinSightCs.Models;

namespace WinSightCs.Services;

/// <summary>
/// Stateless: every member except the public entry points is static and uses only local data, so
/// one instance can serve concurrent captures.
/// </summary>
public sealed class AdvancedDiagnosticsService
{
    /// <summary>
    /// Convenience overload that captures without progress reporting.
    /// </summary>
    public Task<DiagnosticSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
        => CaptureAsync(null, cancellationToken);

    public Task<DiagnosticSnapshot> CaptureAsync(IProgress<DiagnosticProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Passing the token to Task.Run cancels the task if it has not started yet; once it is
        // running, cancellation is only observed at the checks inside Capture and the event and
        // driver loops, and it surfaces as an OperationCanceledException from the awaited task.
        return Task.Run(() => Capture(progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Progress percentages only rise: 3, 10, 22, 48, 60, 70, 80, 87, 94, 98, 100. The reports come
    /// from the worker thread, so a listener that touches UI must marshal back itself.
    /// </summary>
    private static DiagnosticSnapshot Capture(IProgress<DiagnosticProgress>? progress, CancellationToken cancellationToken)
    {
        Report(progress, 3, "Preparing diagnostics...");
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 10, "Reading performance...");
        var performance = ReadPerformance();
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 22, "Reading Windows event logs...");
        // The seven-day cutoff is measured from the current local time, not midnight, so the
        // oldest day in the window is partial.
        var events = ReadRecentEvents(DateTime.Now.AddDays(-7), cancellationToken);
        // Each list is sorted newest first so callers can show it as is; the counts below
        // therefore reflect at most the 600 events ReadRecentEvents keeps.
        var crashes = events
            .Where(IsCrashEvent)
            .OrderByDescending(item => item.Time)
            .ToList();
        // Crash events are left out of errors so a crash is not counted twice, while warnings are
        // not filtered, so a warning-level crash event appears in both crashes and warnings.
        var errors = events
            .Where(item => item.Level.Equals("Error", StringComparison.OrdinalIgnoreCase) && !IsCrashEvent(item))
            .OrderByDescending(item => item.Time)
            .ToList();
        var warnings = events
            .Where(item => item.Level.Equals("Warning", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Time)
            .ToList();
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 48, "Checking drivers...");
        var driverIssues = ReadDriverIssues(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 60, "Reading startup apps...");
        var startupItems = ReadStartupItems();
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 70, "Checking storage health...");
        var storageHealth = ReadStorageHealth();
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 80, "Checking network...");
        var network = ReadNetworkHealth();
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 87, "Checking Windows services...");
        var services = ReadImportantServices();
        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, 94, "Building reliability summary...");
        // Uses the full event list together with crashes so each day's error count can exclude the
        // same crash events removed from errors above.
        var reliability = BuildReliability(events, crashes);
        Report(progress, 98, "Finalizing diagnostics...");

        var snapshot = new DiagnosticSnapshot
        {
            CapturedAt = DateTime.Now,
            Performance = performance,
            Errors = errors,
            Warnings = warnings,
            Crashes = crashes,
            DriverIssues = driverIssues,
            Reliability = reliability,
            StartupItems = startupItems,
            StorageHealth = storageHealth,
            Network = network,
            Services = services,
            ErrorCount7Days = errors.Count,
            WarningCount7Days = warnings.Count,
            CrashCount7Days = crashes.Count
        };
        Report(progress, 100, "Diagnostics complete");
        return snapshot;
    }

    private static void Report(IProgress<DiagnosticProgress>? progress, int percent, string stage)
    {
        // Clamping keeps any caller-supplied percentage within 0 to 100, for example 120 is
        // reported as 100.
        progress?.Report(new DiagnosticProgress(Math.Clamp(percent, 0, 100), stage));
    }

    /// <summary>
    /// Four independent probes (CPU, memory, disk, processes) each have their own try block, so a
    /// failure in one leaves only its fields null or at the defaults of 0 processes and "Unknown".
    /// </summary>
    private static PerformanceSnapshot ReadPerformance()
    {
        double? cpu = null;
        double? memoryUsedPercent = null;
        double? memoryUsedGiB = null;
        double? memoryTotalGiB = null;
        double? diskActive = null;
        double? diskMBps = null;
        var processCount = 0;
        var topProcessName = "Unknown";
        double? topWorkingSetMb = null;

        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
            // The '_Total' instance yields a single row, so the loop reads the first result and
            // stops.
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                cpu = ReadDouble(item["PercentProcessorTime"]);
                break;
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Diagnostics CPU snapshot unavailable: " + exception.Message);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                var totalKb = ReadDouble(item["TotalVisibleMemorySize"]);
                var freeKb = ReadDouble(item["FreePhysicalMemory"]);
                // Requires a positive total so the percentage division below cannot divide by
                // zero; otherwise all three memory values stay null.
                if (totalKb is > 0 && freeKb is not null)
                {
                    // WMI reports these sizes in kilobytes, so two divisions by 1024 give GiB:
                    // 16,777,216 KB total with 4,194,304 KB free gives 16 GiB total, 12 GiB used
                    // and 75 percent.
                    memoryTotalGiB = totalKb.Value / 1024 / 1024;
                    memoryUsedGiB = Math.Max(0, totalKb.Value - freeKb.Value) / 1024 / 1024;
                    memoryUsedPercent = Math.Clamp((totalKb.Value - freeKb.Value) / totalKb.Value * 100, 0, 100);
                }
                break;
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Diagnostics memory snapshot unavailable: " + exception.Message);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT PercentDiskTime, DiskBytesPersec FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                diskActive = ReadDouble(item["PercentDiskTime"]);
                var diskBytes = ReadDouble(item["DiskBytesPersec"]);
                // Bytes per second divided twice by 1024, so 10,485,760 bytes/s becomes 10 MB/s.
                diskMBps = diskBytes is null ? null : diskBytes.Value / 1024 / 1024;
                break;
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Diagnostics disk snapshot unavailable: " + exception.Message);
        }

        try
        {
            var processes = Process.GetProcesses();
            processCount = processes.Length;
            var top = processes
                .Select(process =>
                {
                    // Reading WorkingSet64 can throw, for example for a process that exited after
                    // enumeration, so such processes rank with zero memory instead of aborting the
                    // probe.
                    try
                    {
                        return new { Process = process, Memory = process.WorkingSet64 };
                    }
                    catch
                    {
                        return new { Process = process, Memory = 0L };
                    }
                })
                .OrderByDescending(item => item.Memory)
                .FirstOrDefault();
            // A top entry with zero memory means no process could be read, so the name stays
            // "Unknown" and the size null.
            if (top?.Process is not null && top.Memory > 0)
            {
                topProcessName = top.Process.ProcessName;
                topWorkingSetMb = top.Memory / 1024d / 1024d;
            }
            // Disposal happens only after the top process name has been read, because the name
            // comes from one of these objects.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Diagnostics process snapshot unavailable: " + exception.Message);
        }

        // CPU and disk-active values are clamped to 0 to 100 here because formatted counters can
        // read slightly outside that range; memory was already clamped.
        return new PerformanceSnapshot(
            cpu is null ? null : Math.Clamp(cpu.Value, 0, 100),
            memoryUsedPercent,
            memoryUsedGiB,
            memoryTotalGiB,
            diskActive is null ? null : Math.Clamp(diskActive.Value, 0, 100),
            diskMBps,
            processCount,
            topProcessName,
            topWorkingSetMb);
    }

    /// <summary>
    /// Returns Error and Warning events from the System and Application logs generated at or after
    /// since, newest first, capped at 600. On failure it returns whatever was read before the
    /// exception; cancellation also lands in the catch, is logged, and yields that partial list
    /// rather than propagating.
    /// </summary>
    private static List<DiagnosticEventItem> ReadRecentEvents(DateTime since, CancellationToken cancellationToken)
    {
        var events = new List<DiagnosticEventItem>();
        try
        {
            // WMI compares TimeGenerated as a DMTF string, so the cutoff is converted to that
            // format before it is placed in the query text.
            var dmtfTime = ManagementDateTimeConverter.ToDmtfDateTime(since);
            var query = "SELECT Logfile, SourceName, EventCode, EventIdentifier, Type, TimeGenerated, Message " +
                        "FROM Win32_NTLogEvent " +
                        "WHERE (Logfile='System' OR Logfile='Application') " +
                        "AND (Type='Error' OR Type='Warning') " +
                        "AND TimeGenerated >= '" + dmtfTime + "'";
            using var searcher = new ManagementObjectSearcher("root\\cimv2", query);
            // Bounds the wait for WMI so a slow event-log query ends with a timeout exception,
            // which the catch turns into a logged warning.
            searcher.Options.Timeout = TimeSpan.FromSeconds(15);
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An unparseable time becomes DateTime.MinValue, which sorts last and never
                // matches any day in BuildReliability.
                var time = ParseWmiDate(item["TimeGenerated"]?.ToString()) ?? DateTime.MinValue;
                // Falls back to EventIdentifier and then 0 when EventCode is missing or not an
                // integer.
                var eventCode = ReadInt(item["EventCode"]) ?? ReadInt(item["EventIdentifier"]) ?? 0;
                events.Add(new DiagnosticEventItem(
                    time,
                    item["Type"]?.ToString() ?? "Unknown",
                    item["Logfile"]?.ToString() ?? "Unknown",
                    item["SourceName"]?.ToString() ?? "Unknown",
                    eventCode,
                    NormalizeMessage(item["Message"]?.ToString())));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Recent Windows events unavailable: " + exception.Message);
        }

        // After sorting newest first, Take(600) drops the oldest events, so on a noisy system the
        // seven-day counts are counts of the most recent 600.
        return events
            .OrderByDescending(item => item.Time)
            .Take(600)
            .ToList();
    }

    /// <summary>
    /// Lists Plug and Play devices whose ConfigManagerErrorCode is neither 0 nor 45, the code the
    /// table below labels as not connected, sorted by name ignoring case.
    /// </summary>
    private static List<DriverIssueItem> ReadDriverIssues(CancellationToken cancellationToken)
    {
        var issues = new List<DriverIssueItem>();
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT Name, DeviceID, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0 AND ConfigManagerErrorCode <> 45");
            searcher.Options.Timeout = TimeSpan.FromSeconds(12);
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A missing or non-integer code becomes -1, which DeviceManagerErrorText reports
                // through its generic "error code -1" text.
                var code = ReadInt(item["ConfigManagerErrorCode"]) ?? -1;
                issues.Add(new DriverIssueItem(
                    item["Name"]?.ToString() ?? "Unknown device",
                    item["PNPClass"]?.ToString() ?? "Device",
                    code,
                    DeviceManagerErrorText(code),
                    item["Status"]?.ToString() ?? "Unknown",
                    item["DeviceID"]?.ToString() ?? string.Empty));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Driver issue scan unavailable: " + exception.Message);
        }

        return issues.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reads the per-user and machine-wide Run keys (including the 32-bit view) and both Startup
    /// folders, then removes duplicates. Name and command are compared ignoring case, and the first
    /// entry wins, so the read order sets which source label survives.
    /// </summary>
    private static IReadOnlyList<StartupItem> ReadStartupItems()
    {
        var items = new List<StartupItem>();
        ReadStartupRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Current user", items);
        ReadStartupRegistry(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "All users", items);
        ReadStartupRegistry(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "All users (32-bit)", items);
        AddStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder", items);
        AddStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Common startup folder", items);
        // The custom comparer is needed because the default tuple comparison would be
        // case-sensitive.
        return items
            .GroupBy(item => (item.Name, item.Command), StringTupleComparer.Instance)
            .Select(group => group.First())
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Adds one entry per non-blank value under the key and skips a missing key silently. A read
    /// failure logs a warning and keeps the entries already added.
    /// </summary>
    private static void ReadStartupRegistry(RegistryKey root, string path, string source, List<StartupItem> target)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            if (key is null)
            {
                return;
            }
            foreach (var name in key.GetValueNames())
            {
                var command = key.GetValue(name)?.ToString();
                if (!string.IsNullOrWhiteSpace(command))
                {
                    // The unnamed default value has an empty name, so it is labelled "(default)".
                    target.Add(new StartupItem(string.IsNullOrWhiteSpace(name) ? "(default)" : name, command, source));
                }
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Startup registry scan failed for " + source + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Each file in the folder becomes an entry whose name is the file name without extension and
    /// whose command is the full path; subfolders are not searched.
    /// </summary>
    private static void AddStartupFolder(string path, string source, List<StartupItem> target)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (var file in Directory.EnumerateFiles(path))
            {
                target.Add(new StartupItem(Path.GetFileNameWithoutExtension(file), file, source));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Startup folder scan failed for " + source + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Tries the Storage namespace first and uses Win32_DiskDrive only when that yields no disks,
    /// whether it failed or returned none. Sizes are bytes divided by 1024 three times, so
    /// 512,110,190,592 bytes is about 476.9 GiB.
    /// </summary>
    private static IReadOnlyList<StorageHealthItem> ReadStorageHealth()
    {
        var disks = new List<StorageHealthItem>();
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Storage",
                "SELECT FriendlyName, MediaType, HealthStatus, OperationalStatus, Size FROM MSFT_PhysicalDisk");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                var friendlyName = item["FriendlyName"]?.ToString() ?? "Physical disk";
                var mediaType = MediaTypeText(ReadInt(item["MediaType"]));
                var healthStatus = HealthStatusText(ReadInt(item["HealthStatus"]));
                // OperationalStatus can arrive as an array of codes; each is mapped and they are
                // joined, for example {2, 3} becomes "OK, Degraded".
                var operationalStatus = item["OperationalStatus"] is Array values
                    ? string.Join(", ", values.Cast<object>().Select(value => OperationalStatusText(ReadInt(value))))
                    : OperationalStatusText(ReadInt(item["OperationalStatus"]));
                var size = ReadDouble(item["Size"]);
                disks.Add(new StorageHealthItem(
                    friendlyName,
                    mediaType,
                    healthStatus,
                    operationalStatus,
                    size is null ? null : size.Value / 1024 / 1024 / 1024));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Modern storage health scan unavailable: " + exception.Message);
        }

        if (disks.Count == 0)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("root\\cimv2",
                    "SELECT Model, InterfaceType, Status, Size FROM Win32_DiskDrive");
                foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
                {
                    var size = ReadDouble(item["Size"]);
                    // The fallback class has no separate health and operational values, so its
                    // Status text fills both, and InterfaceType fills the media-type column.
                    disks.Add(new StorageHealthItem(
                        item["Model"]?.ToString() ?? "Physical disk",
                        item["InterfaceType"]?.ToString() ?? "Unknown",
                        item["Status"]?.ToString() ?? "Unknown",
                        item["Status"]?.ToString() ?? "Unknown",
                        size is null ? null : size.Value / 1024 / 1024 / 1024));
                }
            }
            catch (Exception exception)
            {
                DiagnosticsLog.Warning("Storage health fallback unavailable: " + exception.Message);
            }
        }

        return disks.ToList();
    }

    /// <summary>
    /// Reports only the first IP-enabled adapter WMI returns and labels it "Connected". No adapter
    /// or a failed query gives the fixed "Disconnected" snapshot at the end.
    /// </summary>
    private static NetworkHealthSnapshot ReadNetworkHealth()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT Description, IPAddress, DefaultIPGateway, DNSServerSearchOrder, DHCPEnabled, MACAddress " +
                "FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                var addresses = ReadStringArray(item["IPAddress"]);
                var gateways = ReadStringArray(item["DefaultIPGateway"]);
                var dns = ReadStringArray(item["DNSServerSearchOrder"]);
                // Prefers an IPv4 address that is not link-local (169.254.x.x); otherwise the
                // first address of any kind, such as IPv6, is shown.
                var address = addresses.FirstOrDefault(value => value.Contains('.') && !value.StartsWith("169.254", StringComparison.Ordinal));
                var description = item["Description"]?.ToString() ?? "Network adapter";
                var speed = ReadAdapterSpeed(description);
                // DNS is shown as at most the first three servers, comma-separated.
                return new NetworkHealthSnapshot(
                    description,
                    "Connected",
                    address ?? addresses.FirstOrDefault() ?? "Unknown",
                    gateways.FirstOrDefault() ?? "Unknown",
                    dns.Count == 0 ? "Unknown" : string.Join(", ", dns.Take(3)),
                    speed);
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Network health scan unavailable: " + exception.Message);
        }

        return new NetworkHealthSnapshot("No active IP adapter", "Disconnected", "Unknown", "Unknown", "Unknown", "Unknown");
    }

    /// <summary>
    /// Looks up the link speed by matching the adapter description, returning the first enabled
    /// match with a positive speed. Any failure or no match gives "Unknown" without logging.
    /// </summary>
    private static string ReadAdapterSpeed(string description)
    {
        try
        {
            // Doubles each single quote so a description containing one stays inside the quoted
            // WQL string literal.
            var safeDescription = description.Replace("'", "''", StringComparison.Ordinal);
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT Speed FROM Win32_NetworkAdapter WHERE NetEnabled=True AND Description='" + safeDescription + "'");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                var speed = ReadDouble(item["Speed"]);
                if (speed is > 0)
                {
                    // Speed is in bits per second, so 1,000,000,000 formats as "1000 Mbps" with no
                    // decimals.
                    return $"{speed.Value / 1_000_000:0} Mbps";
                }
            }
        }
        catch
        {
        }
        return "Unknown";
    }

    /// <summary>
    /// Queries a fixed set of eight services in one WQL query and flags three as critical. Services
    /// not present on the machine are simply absent from the result rather than reported as
    /// missing.
    /// </summary>
    private static IReadOnlyList<ServiceHealthItem> ReadImportantServices()
    {
        var critical = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RpcSs",
            "EventLog",
            "Winmgmt"
        };
        var names = new[] { "RpcSs", "EventLog", "Winmgmt", "Dnscache", "Dhcp", "mpssvc", "wuauserv", "BITS" };
        var services = new List<ServiceHealthItem>();
        try
        {
            // Produces "Name='RpcSs' OR Name='EventLog' OR ..." for the WHERE clause.
            var filter = string.Join(" OR ", names.Select(name => "Name='" + name + "'"));
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT Name, DisplayName, State, StartMode FROM Win32_Service WHERE " + filter);
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                var name = item["Name"]?.ToString() ?? "Unknown";
                services.Add(new ServiceHealthItem(
                    name,
                    item["DisplayName"]?.ToString() ?? name,
                    item["State"]?.ToString() ?? "Unknown",
                    item["StartMode"]?.ToString() ?? "Unknown",
                    critical.Contains(name)));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning("Important service scan unavailable: " + exception.Message);
        }
        return services.OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Turns a WMI array property into its non-blank strings; a null or non-array value yields an
    /// empty list, so callers can use FirstOrDefault and Count without null checks.
    /// </summary>
    private static List<string> ReadStringArray(object? value)
    {
        if (value is not Array values)
        {
            return new List<string>();
        }
        return values.Cast<object?>()
            .Select(item => item?.ToString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!)
            .ToList();
    }

    private static string MediaTypeText(int? value) => value switch
    {
        3 => "HDD",
        4 => "SSD",
        5 => "SCM",
        _ => "Unspecified"
    };

    private static string HealthStatusText(int? value) => value switch
    {
        0 => "Healthy",
        1 => "Warning",
        2 => "Unhealthy",
        _ => "Unknown"
    };

    /// <summary>
    /// Unmapped codes are shown as their number, so 7 becomes "7"; only a null value gives
    /// "Unknown".
    /// </summary>
    private static string OperationalStatusText(int? value) => value switch
    {
        2 => "OK",
        3 => "Degraded",
        5 => "Predictive failure",
        6 => "Error",
        11 => "In service",
        13 => "Lost communication",
        _ => value?.ToString() ?? "Unknown"
    };

    /// <summary>
    /// Builds seven entries, oldest first, for today and the six days before it, with event times
    /// compared by calendar date.
    /// </summary>
    private static IReadOnlyList<ReliabilityDay> BuildReliability(
        IReadOnlyList<DiagnosticEventItem> events,
        IReadOnlyList<DiagnosticEventItem> crashes)
    {
        // A crash is identified by time, event id and source so the same events can be excluded
        // from the error counts below without relying on object identity.
        var crashKeys = crashes.Select(item => (item.Time, item.EventId, item.Source)).ToHashSet();
        var days = new List<ReliabilityDay>();
        for (var offset = 6; offset >= 0; offset--)
        {
            var day = DateTime.Today.AddDays(-offset);
            var dayEvents = events.Where(item => item.Time.Date == day).ToList();
            var dayCrashes = crashes.Count(item => item.Time.Date == day);
            // Errors exclude crash events, matching the errors list in Capture, while a crash
            // logged as a warning still adds to that day's warnings.
            var errors = dayEvents.Count(item => item.Level.Equals("Error", StringComparison.OrdinalIgnoreCase)
                && !crashKeys.Contains((item.Time, item.EventId, item.Source)));
            var warnings = dayEvents.Count(item => item.Level.Equals("Warning", StringComparison.OrdinalIgnoreCase));
            days.Add(new ReliabilityDay(day, dayCrashes, errors, warnings));
        }
        return days;
    }

    /// <summary>
    /// Classifies an event as a crash by log-specific event ids or by source names containing the
    /// listed phrases, compared ignoring case. Any log other than System uses the second set of
    /// rules.
    /// </summary>
    private static bool IsCrashEvent(DiagnosticEventItem item)
    {
        if (item.Log.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return item.EventId is 41 or 1001 or 6008
                || item.Source.Contains("BugCheck", StringComparison.OrdinalIgnoreCase)
                || item.Source.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase);
        }
        return item.EventId is 1000 or 1001
            || item.Source.Contains("Application Error", StringComparison.OrdinalIgnoreCase)
            || item.Source.Contains("Windows Error Reporting", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Codes not listed, including -1 for an unreadable code, become "Device Manager error code N".
    /// </summary>
    private static string DeviceManagerErrorText(int code) => code switch
    {
        1 => "Device is not configured correctly",
        3 => "Driver may be corrupted or resources are low",
        10 => "Device cannot start",
        12 => "Not enough free resources",
        14 => "Restart required",
        18 => "Reinstall the drivers for this device",
        19 => "Registry configuration is incomplete or damaged",
        21 => "Windows is removing this device",
        22 => "Device is disabled",
        24 => "Device is not present or not working properly",
        28 => "Drivers are not installed",
        31 => "Windows cannot load the required drivers",
        32 => "Driver service has been disabled",
        37 => "Windows cannot initialize the device driver",
        39 => "Driver is corrupted or missing",
        43 => "Device reported a problem",
        45 => "Device is currently not connected",
        48 => "Driver is blocked from starting",
        52 => "Driver signature could not be verified",
        _ => $"Device Manager error code {code}"
    };

    /// <summary>
    /// Flattens multi-line event text to one line with single spaces, and replaces a blank message
    /// with a fixed notice.
    /// </summary>
    private static string NormalizeMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "No event message was provided.";
        }
        var normalized = message.Replace("\r", " ").Replace("\n", " ");
        // Each pass halves runs of spaces, so the loop repeats until none remain: "a\r\n  b"
        // becomes "a    b", then "a  b", then "a b".
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }
        return normalized.Trim();
    }

    /// <summary>
    /// Converts a DMTF timestamp to a DateTime, returning null instead of throwing for blank or
    /// malformed input.
    /// </summary>
    private static DateTime? ParseWmiDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        try
        {
            return ManagementDateTimeConverter.ToDateTime(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses through the value's string form, so numeric WMI types of any width and numeric
    /// strings are accepted, and anything else gives null.
    /// </summary>
    private static double? ReadDouble(object? value)
    {
        return value is not null && double.TryParse(value.ToString(), out var result) ? result : null;
    }

    private static int? ReadInt(object? value)
    {
        return value is not null && int.TryParse(value.ToString(), out var result) ? result : null;
    }

    /// <summary>
    /// Compares startup entries by name and command ignoring case, so the same command registered
    /// twice with different casing counts as one.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string Name, string Command)>
    {
        public static StringTupleComparer Instance { get; } = new();

        public bool Equals((string Name, string Command) x, (string Name, string Command) y)
        {
            return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(x.Command, y.Command, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes with the same case-insensitive comparer used by Equals, so entries that compare
        /// equal always land in the same group.
        /// </summary>
        public int GetHashCode((string Name, string Command) obj)
        {
            return HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Command));
        }
    }
}
