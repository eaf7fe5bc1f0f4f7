/*
 * Gathers a one-shot Windows health snapshot on a worker thread. It covers CPU, memory, disk and
 * top-process figures, seven days of System and Application event log errors, warnings and
 * crashes, problem devices, enabled startup entries, physical disk health, the selected network
 * adapter and a fixed set of services. Capture runs each probe in a fixed order, reports a rising
 * percentage between probes and checks the cancellation token after each one. Most probes catch
 * their own failures, log a warning and return a ProbeState with their data, so one broken source
 * does not end the capture. The event scan also builds the per-day counts used as the reliability
 * series.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using Microsoft.Win32;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Services;

public sealed class AdvancedDiagnosticsService
{
    /// <summary>
    /// Caps detail items per category. The cap applies to each log during reading and again to the
    /// merged list. Totals and day counts still include every matching record.
    /// </summary>
    private const int MaxDetailedEventsPerCategory = 200;
    /// <summary>
    /// Only the first this-many crash records of each log, read newest first, get formatted message
    /// text. Later ones are still grouped and counted but carry the placeholder message.
    /// </summary>
    private const int MaxDetailedCrashRecordsPerLog = 600;
    /// <summary>
    /// Gap between the two raw CPU counter samples. The result is the average load over this
    /// window, and capture is delayed by the same amount.
    /// </summary>
    private static readonly TimeSpan CpuSampleInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Ends in a backslash so the Run, Run32 or StartupFolder subkey name can be appended directly.
    /// </summary>
    private const string StartupApprovedPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>
    /// Holds the same codes that DeviceManagerErrorText maps to specific text.
    /// </summary>
    internal static IReadOnlyList<int> KnownDeviceErrorCodes { get; } =
    [
        1, 3, 10, 12, 14, 18, 19, 21, 22, 24, 28, 31, 32,
        37, 39, 43, 45, 48, 52
    ];

    /// <summary>
    /// Same capture with no progress reporting.
    /// </summary>
    public Task<DiagnosticSnapshot> CaptureAsync(CancellationToken cancellationToken = default) =>
        CaptureAsync(null, cancellationToken);

    /// <summary>
    /// Moves the blocking WMI, registry and event log work off the caller's thread. Passing the
    /// token to Task.Run cancels the task without running it if cancellation is already requested.
    /// </summary>
    public Task<DiagnosticSnapshot> CaptureAsync(
        IProgress<DiagnosticProgress>? progress,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Capture(progress, cancellationToken), cancellationToken);

    /// <summary>
    /// The percentages are fixed milestones, not measured work. Any OperationCanceledException from
    /// a probe or a token check ends the capture with no partial snapshot.
    /// </summary>
    private static DiagnosticSnapshot Capture(
        IProgress<DiagnosticProgress>? progress,
        CancellationToken cancellationToken)
    {
        Report(progress, 3, DiagnosticStage.Preparing);
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 10, DiagnosticStage.Performance);
        var performance = ReadPerformance(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 22, DiagnosticStage.EventLogs);
        // The 7 is both the event query window and the length of the per-day reliability arrays.
        var events = ReadRecentEvents(7, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 48, DiagnosticStage.Drivers);
        var (driverIssues, driverState) = ReadDriverIssues(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 60, DiagnosticStage.StartupApps);
        var (startupItems, startupState) = ReadStartupItems();
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 70, DiagnosticStage.Storage);
        var (storageHealth, storageState) = ReadStorageHealth();
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 80, DiagnosticStage.Network);
        var (network, networkState) = ReadNetworkHealth();
        cancellationToken.ThrowIfCancellationRequested();

        Report(progress, 87, DiagnosticStage.Services);
        var (services, servicesState) = ReadImportantServices();
        cancellationToken.ThrowIfCancellationRequested();

        // No query happens here; the reliability series was already built during the event log
        // scan.
        Report(progress, 94, DiagnosticStage.Reliability);
        var reliability = events.Reliability;

        Report(progress, 98, DiagnosticStage.Finalizing);
        var snapshot = new DiagnosticSnapshot
        {
            CapturedAt = DateTime.Now,
            Probes = new DiagnosticProbeStatus
            {
                EventLogs = events.State,
                Drivers = driverState,
                StartupItems = startupState,
                Storage = storageState,
                Network = networkState,
                Services = servicesState
            },
            Performance = performance,
            Errors = events.Errors,
            Warnings = events.Warnings,
            Crashes = events.Crashes,
            DriverIssues = driverIssues,
            Reliability = reliability,
            StartupItems = startupItems,
            StorageHealth = storageHealth,
            Network = network,
            Services = services,
            ErrorCount7Days = events.ErrorCount,
            WarningCount7Days = events.WarningCount,
            CrashCount7Days = events.CrashCount
        };

        Report(progress, 100, DiagnosticStage.Complete);
        return snapshot;
    }

    /// <summary>
    /// A null progress means no reporting. The clamp keeps every reported value within 0 to 100.
    /// </summary>
    private static void Report(
        IProgress<DiagnosticProgress>? progress,
        int percent,
        DiagnosticStage stage) =>
        progress?.Report(new DiagnosticProgress(Math.Clamp(percent, 0, 100), stage));

    /// <summary>
    /// Two raw counter readings from the _Total processor instance: the accumulated value
    /// CpuPercentBetween treats as idle time, and a 100 ns timestamp.
    /// </summary>
    internal readonly record struct CpuSample(ulong IdleTime, ulong Timestamp);

    /// <summary>
    /// Load is one minus the share of elapsed time spent idle. Example: a timestamp delta of
    /// 10,000,000 and an idle delta of 7,500,000 give (1 - 0.75) * 100 = 25 percent.
    /// </summary>
    internal static double? CpuPercentBetween(CpuSample first, CpuSample second)
    {
        // Rejects a timestamp that did not advance or a counter that went backwards. This also
        // avoids division by zero and wraparound in the unsigned subtractions below.
        if (second.Timestamp <= first.Timestamp || second.IdleTime < first.IdleTime)
            return null;

        double deltaTime = second.Timestamp - first.Timestamp;
        double deltaIdle = second.IdleTime - first.IdleTime;
        // Clamping absorbs small counter jitter that would push the result just outside 0 to 100.
        return Math.Clamp((1d - (deltaIdle / deltaTime)) * 100d, 0d, 100d);
    }

    private static double? ReadCpuPercent(CancellationToken cancellationToken)
    {
        if (ReadCpuSample() is not { } first)
            return null;

        // WaitOne returns early when the token is cancelled. The next line turns that into an
        // exception instead of computing load over a shortened interval.
        cancellationToken.WaitHandle.WaitOne(CpuSampleInterval);
        cancellationToken.ThrowIfCancellationRequested();

        if (ReadCpuSample() is not { } second)
            return null;
        return CpuPercentBetween(first, second);
    }

    /// <summary>
    /// Reads only the first row. A missing or non-ulong property gives null rather than an
    /// exception.
    /// </summary>
    private static CpuSample? ReadCpuSample()
    {
        using var searcher = SystemQueryHelper.CreateSearcher(
            "SELECT PercentProcessorTime, Timestamp_Sys100NS " +
            "FROM Win32_PerfRawData_PerfOS_Processor WHERE Name='_Total'");

        foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
        {
            if (item["PercentProcessorTime"] is not ulong idleTime
                || item["Timestamp_Sys100NS"] is not ulong timestamp)
            {
                return null;
            }
            return new CpuSample(idleTime, timestamp);
        }

        return null;
    }

    /// <summary>
    /// Each metric sits in its own try block, so one failure leaves the others intact. A null field
    /// means that metric was unavailable. Only cancellation during CPU sampling escapes this
    /// method.
    /// </summary>
    private static PerformanceSnapshot ReadPerformance(CancellationToken cancellationToken)
    {
        double? cpu = null;
        double? memory = null;
        double? totalMemory = null;
        double? usedMemory = null;
        double? disk = null;
        double? diskActivity = null;
        int processCount = 0;
        string topMemoryProcess = "Unknown";
        double? topMemoryProcessMb = null;

        try
        {
            cpu = ReadCpuPercent(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation stops the capture instead of being logged as a missing CPU
            // figure.
            throw;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Diagnostics CPU snapshot unavailable: " + ex.Message);
        }

        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                double? total = ReadDouble(item["TotalVisibleMemorySize"]);
                double? free = ReadDouble(item["FreePhysicalMemory"]);
                // Win32_OperatingSystem reports these sizes in kilobytes, so dividing by 1024
                // twice gives gigabytes. Example: total 16,777,216 and free 4,194,304 give 16 GB
                // total, 12 GB used and 75 percent. A zero or missing value leaves all three
                // memory figures null.
                if (total is not > 0 || free is null) break;
                totalMemory = total.Value / 1024d / 1024d;
                // Math.Max stops a free value larger than the total from producing negative used
                // memory.
                usedMemory = Math.Max(0, total.Value - free.Value) / 1024d / 1024d;
                memory = Math.Clamp((total.Value - free.Value) / total.Value * 100d, 0, 100);
                break;
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Diagnostics memory snapshot unavailable: " + ex.Message);
        }

        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                "SELECT PercentDiskTime, DiskBytesPersec FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'");
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                // PercentDiskTime is stored unclamped here and clamped to 0 to 100 when the
                // snapshot is built. Bytes per second become megabytes per second.
                disk = ReadDouble(item["PercentDiskTime"]);
                double? bytesPerSecond = ReadDouble(item["DiskBytesPersec"]);
                diskActivity = bytesPerSecond is null ? null : bytesPerSecond.Value / 1024d / 1024d;
                break;
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Diagnostics disk snapshot unavailable: " + ex.Message);
        }

        try
        {
            // The same array supplies the process count and the ranking, so both describe one
            // moment.
            Process[] processes = Process.GetProcesses();
            processCount = processes.Length;
            (Process? process, long workingSet) = processes
                .Select(process =>
                {
                    // WorkingSet64 can throw for a process that has exited or cannot be queried.
                    // Treating that as 0 keeps one process from ending the whole ranking.
                    try { return (process, process.WorkingSet64); }
                    catch { return (process, 0L); }
                })
                .OrderByDescending(item => item.Item2)
                .FirstOrDefault();
            // Guards the empty case, where FirstOrDefault gives a null process, and the case where
            // every working-set read failed.
            if (process is not null && workingSet > 0)
            {
                topMemoryProcess = process.ProcessName;
                topMemoryProcessMb = workingSet / 1024d / 1024d;
            }
            // Disposed only after the top process name has been read from its Process object.
            foreach (var runningProcess in processes) runningProcess.Dispose();
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Diagnostics process snapshot unavailable: " + ex.Message);
        }

        return new PerformanceSnapshot(
            cpu,
            memory,
            totalMemory,
            usedMemory,
            disk is null ? null : Math.Clamp(disk.Value, 0, 100),
            diskActivity,
            processCount,
            topMemoryProcess,
            topMemoryProcessMb);
    }

    /// <summary>
    /// Accumulates one event scan. The lists hold capped detail items, while the counts cover every
    /// matching record.
    /// </summary>
    private sealed class EventScanResult
    {
        public List<DiagnosticEventItem> Errors { get; } = [];
        public List<DiagnosticEventItem> Warnings { get; } = [];
        public List<DiagnosticEventItem> Crashes { get; } = [];
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public int CrashCount { get; set; }
        public ProbeState State { get; set; }
        public IReadOnlyList<ReliabilityDay> Reliability { get; set; } = [];
    }

    /// <summary>
    /// Reads the System and Application logs newest first. Crash-classified records are set aside
    /// and grouped by CrashEventClassifier after both logs are read, so each group becomes one
    /// crash item. Other records count as errors (levels 1 and 2) or warnings (level 3). It then
    /// assigns day buckets, sorts and trims the lists, and builds one ReliabilityDay per day.
    /// </summary>
    private static EventScanResult ReadRecentEvents(int days, CancellationToken cancellationToken)
    {
        var result = new EventScanResult();
        // Index 0 is the oldest day in the window and index days - 1 is today.
        var errorCounts = new int[days];
        var warningCounts = new int[days];
        var crashCounts = new int[days];
        DateTime today = DateTime.Today;
        // The level is rechecked below, so records outside levels 1 to 3 are skipped even if the
        // query returns them.
        string xpath = SystemQueryHelper.BuildEventXPath(days, [1, 2, 3]);
        string[] logs = ["System", "Application"];
        int failedLogs = 0;
        var crashCandidates = new List<(CrashEventSignature Signature, DiagnosticEventItem Item)>();

        foreach (var logName in logs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Reading newest first makes the per-log caps keep the most recent records.
                var query = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };
                using var reader = new EventLogReader(query);
                int errorItems = 0;
                int detailedCrashRecords = 0;
                int standardWarningItems = 0;

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each record is disposed at the end of its iteration, including iterations
                    // that end with continue.
                    using var record = reader.ReadEvent();
                    if (record is null) break;

                    byte level = record.Level ?? 0;
                    // A record with no level becomes 0 and is skipped.
                    if (level is < 1 or > 3) continue;

                    // A missing timestamp becomes DateTime.MinValue. DayIndex then returns null,
                    // so the record still counts in totals but in no day bucket.
                    DateTime time = record.TimeCreated ?? DateTime.MinValue;
                    string source = record.ProviderName ?? "Unknown";
                    int eventId = record.Id;
                    // Classification comes before the level split, so a crash record is never also
                    // counted as an error or warning.
                    var crashKind = CrashEventClassifier.Classify(logName, source, eventId);

                    if (crashKind is not null)
                    {
                        string processName = CrashEventClassifier.GetProcessName(
                            crashKind.Value,
                            ReadEventProperties(record));
                        // The post-increment gives messages to the first 600 crash records of this
                        // log, counting from 0.
                        bool withMessage = detailedCrashRecords++ < MaxDetailedCrashRecordsPerLog;
                        var signature = new CrashEventSignature(crashKind.Value, time, processName);
                        crashCandidates.Add((signature, CreateEventItem(
                            record, time, level, logName, source, eventId, withMessage)));
                        continue;
                    }

                    int? day = DayIndex(today, time, days);
                    // The ref local points at the per-log counter for the chosen category, so one
                    // cap check below serves both errors and warnings.
                    ref int detailCount = ref errorItems;
                    List<DiagnosticEventItem> target;
                    if (level == 3)
                    {
                        result.WarningCount++;
                        if (day is not null)
                            warningCounts[day.Value]++;
                        target = result.Warnings;
                        detailCount = ref standardWarningItems;
                    }
                    else
                    {
                        result.ErrorCount++;
                        if (day is not null)
                            errorCounts[day.Value]++;
                        target = result.Errors;
                        detailCount = ref errorItems;
                    }
                    // Counts were already incremented above, so the cap limits only the number of
                    // detail items.
                    if (detailCount >= MaxDetailedEventsPerCategory) continue;
                    detailCount++;
                    target.Add(CreateEventItem(record, time, level, logName, source, eventId, true));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A log that fails partway still keeps the items it added before the failure.
                failedLogs++;
                DiagnosticsLog.Warning($"Recent events of the {logName} log unavailable: {ex.Message}");
            }
        }
        // Both logs failing gives Unavailable; exactly one failing gives Partial.
        result.State = failedLogs == 0 ? ProbeState.Available : failedLogs < logs.Length ? ProbeState.Partial : ProbeState.Unavailable;

        var crashSignatures = crashCandidates.Select(candidate => candidate.Signature).ToList();
        // Each group is a list of indexes into crashSignatures, which shares order with
        // crashCandidates. The first index's item stands for the group, and it is critical if any
        // member was.
        foreach (IReadOnlyList<int> group in CrashEventClassifier.Group(crashSignatures))
        {
            DiagnosticEventItem item = crashCandidates[group[0]].Item with
            {
                IsCritical = group.Any(index => crashCandidates[index].Item.IsCritical)
            };
            result.CrashCount++;
            int? day = DayIndex(today, item.Time, days);
            if (day is not null) crashCounts[day.Value]++;
            result.Crashes.Add(item);
        }

        // Sorting happens after the merge because each log was read newest first separately.
        // Trimming then keeps the newest 200 across both logs, so CrashCount can exceed the length
        // of Crashes.
        result.Errors.Sort(CompareNewestFirst);
        result.Warnings.Sort(CompareNewestFirst);
        result.Crashes.Sort(CompareNewestFirst);
        TrimTo(result.Errors, MaxDetailedEventsPerCategory);
        TrimTo(result.Warnings, MaxDetailedEventsPerCategory);
        TrimTo(result.Crashes, MaxDetailedEventsPerCategory);

        // With days = 7, index 0 is dated today minus 6 and index 6 is today.
        var reliability = new List<ReliabilityDay>(days);
        for (int index = 0; index < days; index++)
            reliability.Add(new ReliabilityDay(
                today.AddDays(index - (days - 1)),
                crashCounts[index],
                errorCounts[index],
                warningCounts[index]));
        result.Reliability = reliability;

        return result;
    }

    /// <summary>
    /// Maps an event time to its bucket. Example with days = 7: an event yesterday gives 7 - 1 - 1
    /// = 5, and one seven days back gives -1, which becomes null. A future timestamp yields an
    /// index past the end and also becomes null.
    /// </summary>
    private static int? DayIndex(DateTime today, DateTime time, int days)
    {
        int index = days - 1 - (today - time.Date).Days;
        return index is < 0 || index >= days ? null : index;
    }

    /// <summary>
    /// Level 3 is labelled Warning and everything else Error. Only level 1 is marked critical.
    /// Without a message, NormalizeMessage supplies its placeholder text.
    /// </summary>
    private static DiagnosticEventItem CreateEventItem(
        EventRecord record,
        DateTime time,
        int level,
        string logName,
        string source,
        int eventId,
        bool withMessage) =>
        new(
            time,
            level == 3 ? "Warning" : "Error",
            logName,
            source,
            eventId,
            NormalizeMessage(withMessage ? FormatEventMessage(record) : null),
            level == 1);

    /// <summary>
    /// Gives CrashEventClassifier the event's property values as strings. Null values become empty
    /// strings so positions are kept. Any failure returns an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadEventProperties(EventRecord record)
    {
        try
        {
            return record.Properties.Select(property => property.Value?.ToString() ?? string.Empty).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The arguments are reversed so List.Sort orders descending by time.
    /// </summary>
    private static int CompareNewestFirst(DiagnosticEventItem x, DiagnosticEventItem y) =>
        y.Time.CompareTo(x.Time);

    /// <summary>
    /// Called after sorting, so the kept prefix holds the newest items.
    /// </summary>
    private static void TrimTo(List<DiagnosticEventItem> list, int max)
    {
        if (list.Count > max) list.RemoveRange(max, list.Count - max);
    }

    /// <summary>
    /// Case-insensitive equality on startup entry name and command, used to drop duplicates. The
    /// hash uses the same ordinal-ignore-case rule, so equal pairs hash alike.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string Name, string Command)>
    {
        public static StringTupleComparer Instance { get; } = new();

        public bool Equals((string Name, string Command) x, (string Name, string Command) y) =>
            string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Command, y.Command, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Name, string Command) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Command));
    }

    /// <summary>
    /// A failed FormatDescription becomes null, which later turns into the placeholder message.
    /// </summary>
    private static string? FormatEventMessage(EventRecord record)
    {
        try { return record.FormatDescription(); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The query skips error code 0 and code 45 and allows 12 seconds. A missing code becomes -1,
    /// which gets the generic text. A failure after some rows keeps those rows and reports Partial.
    /// Results are sorted by name.
    /// </summary>
    private static (List<DriverIssueItem> Items, ProbeState State) ReadDriverIssues(
        CancellationToken cancellationToken)
    {
        var issues = new List<DriverIssueItem>();
        var state = ProbeState.Available;
        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                @"root\cimv2",
                "SELECT Name, DeviceID, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE ConfigManagerErrorCode <> 0 AND ConfigManagerErrorCode <> 45",
                TimeSpan.FromSeconds(12));
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                cancellationToken.ThrowIfCancellationRequested();
                int code = ReadInt(item["ConfigManagerErrorCode"]) ?? -1;
                issues.Add(new DriverIssueItem(
                    item["Name"]?.ToString() ?? "Unknown device",
                    item["PNPClass"]?.ToString() ?? "Device",
                    code,
                    DeviceManagerErrorText(code),
                    item["Status"]?.ToString() ?? "Unknown",
                    item["DeviceID"]?.ToString() ?? string.Empty));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            state = issues.Count == 0 ? ProbeState.Unavailable : ProbeState.Partial;
            DiagnosticsLog.Warning("Driver issue scan unavailable: " + ex.Message);
        }
        return (issues.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList(), state);
    }

    /// <summary>
    /// Scans three Run keys and two startup folders, each returning whether it succeeded.
    /// Duplicates by name and command keep the entry from the earliest source, because GroupBy
    /// keeps input order within each group. The per-user folder reads its approval state from HKCU
    /// and the common folder from HKLM.
    /// </summary>
    private static (IReadOnlyList<StartupItem> Items, ProbeState State) ReadStartupItems()
    {
        var items = new List<StartupItem>();
        bool[] scans =
        [
            ReadStartupRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Run", "Current user", items),
            ReadStartupRegistry(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "Run", "All users", items),
            ReadStartupRegistry(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "All users (32-bit)", items),
            AddStartupFolder(Registry.CurrentUser, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder", items),
            AddStartupFolder(Registry.LocalMachine, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Common startup folder", items)
        ];
        int failures = scans.Count(succeeded => !succeeded);
        var state = failures == 0 ? ProbeState.Available
            : failures < scans.Length ? ProbeState.Partial : ProbeState.Unavailable;
        return (items
            .GroupBy(item => (item.Name, item.Command), StringTupleComparer.Instance)
            .Select(group => group.First())
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList(), state);
    }

    /// <summary>
    /// A missing Run key counts as success because there is nothing to read. An empty value name is
    /// shown as "(default)", and blank commands are skipped.
    /// </summary>
    private static bool ReadStartupRegistry(RegistryKey root, string path, string approvedKey,
        string source, List<StartupItem> target)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            if (key is null) return true;
            using var approved = OpenStartupApproved(root, approvedKey);
            foreach (var name in key.GetValueNames())
            {
                string? command = key.GetValue(name)?.ToString();
                if (string.IsNullOrWhiteSpace(command)) continue;
                if (StartupEntryFilter.IsDisabled(approved?.GetValue(name) as byte[])) continue;
                target.Add(new StartupItem(
                    string.IsNullOrWhiteSpace(name) ? "(default)" : name,
                    command,
                    source));
            }
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning($"Startup registry scan failed for {source}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Approval values are keyed by the file name with its extension. The item shows the name
    /// without the extension and uses the full path as its command.
    /// </summary>
    private static bool AddStartupFolder(RegistryKey approvedRoot, string path, string source,
        List<StartupItem> target)
    {
        try
        {
            if (!Directory.Exists(path)) return true;
            using var approved = OpenStartupApproved(approvedRoot, "StartupFolder");
            foreach (var file in Directory.EnumerateFiles(path))
            {
                if (StartupEntryFilter.IsIgnoredFile(file, File.GetAttributes(file))) continue;
                if (StartupEntryFilter.IsDisabled(
                    approved?.GetValue(Path.GetFileName(file)) as byte[])) continue;
                target.Add(new StartupItem(Path.GetFileNameWithoutExtension(file), file, source));
            }
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning($"Startup folder scan failed for {source}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// An unreadable approval key is logged and returned as null, so the enclosing scan continues.
    /// </summary>
    private static RegistryKey? OpenStartupApproved(RegistryKey root, string subKey)
    {
        try { return root.OpenSubKey(StartupApprovedPath + subKey); }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning($"Startup approval state unavailable for {subKey}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Tries MSFT_PhysicalDisk first and falls back to Win32_DiskDrive only when that produced no
    /// items. Modern data cut short by a failure gives Partial. A successful fallback gives
    /// Available, and no items from either query gives Unavailable.
    /// </summary>
    private static (IReadOnlyList<StorageHealthItem> Items, ProbeState State) ReadStorageHealth()
    {
        var items = new List<StorageHealthItem>();
        bool modernFailed = false;
        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName, MediaType, HealthStatus, OperationalStatus, Size FROM MSFT_PhysicalDisk");
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                string? name = item["FriendlyName"]?.ToString() ?? "Physical disk";
                string media = MediaTypeText(ReadInt(item["MediaType"]));
                string health = HealthStatusText(ReadInt(item["HealthStatus"]));
                // OperationalStatus may be an array; each code is translated and joined, for
                // example 2 and 3 give "OK, Degraded".
                string operational = item["OperationalStatus"] is Array values
                    ? string.Join(", ", values.Cast<object>().Select(value => OperationalStatusText(ReadInt(value))))
                    : OperationalStatusText(ReadInt(item["OperationalStatus"]));
                double? size = ReadDouble(item["Size"]);
                // Size in bytes becomes GiB through three divisions by 1024; for example,
                // 1,073,741,824 bytes gives 1.
                items.Add(new StorageHealthItem(name, media, health, operational,
                    size is null ? null : size.Value / 1024d / 1024d / 1024d));
            }
        }
        catch (Exception ex)
        {
            modernFailed = true;
            DiagnosticsLog.Warning("Modern storage health scan unavailable: " + ex.Message);
        }

        var state = modernFailed && items.Count > 0 ? ProbeState.Partial : ProbeState.Available;
        if (items.Count == 0)
        {
            try
            {
                using var searcher = SystemQueryHelper.CreateSearcher(
                    "SELECT Model, InterfaceType, Status, Size FROM Win32_DiskDrive");
                foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
                {
                    double? size = ReadDouble(item["Size"]);
                    // The fallback has no separate health fields, so InterfaceType fills the media
                    // slot and Status fills both the health and operational fields.
                    items.Add(new StorageHealthItem(
                        item["Model"]?.ToString() ?? "Physical disk",
                        item["InterfaceType"]?.ToString() ?? "Unknown",
                        item["Status"]?.ToString() ?? "Unknown",
                        item["Status"]?.ToString() ?? "Unknown",
                        size is null ? null : size.Value / 1024d / 1024d / 1024d));
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Warning("Storage health fallback unavailable: " + ex.Message);
            }
        }

        return (items, items.Count == 0 ? ProbeState.Unavailable : state);
    }

    /// <summary>
    /// Collects IP-enabled adapters and asks NetworkAdapterSelector to choose one from interface
    /// indexes, IPv4 gateways and the default routes, falling back to the first adapter. Any
    /// selected adapter is reported as Connected. No adapter gives Disconnected with Available
    /// state, since the query worked; an exception gives Unavailable.
    /// </summary>
    private static (NetworkHealthSnapshot Network, ProbeState State) ReadNetworkHealth()
    {
        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                "SELECT InterfaceIndex, Description, IPAddress, DefaultIPGateway, DNSServerSearchOrder " +
                "FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True");
            var candidates = new List<NetworkCandidate>();
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                candidates.Add(new NetworkCandidate(
                    ReadInt(item["InterfaceIndex"]),
                    item["Description"]?.ToString() ?? "Network adapter",
                    ReadStringArray(item["IPAddress"]),
                    ReadStringArray(item["DefaultIPGateway"]),
                    ReadStringArray(item["DNSServerSearchOrder"])));
            }
            var selected = NetworkAdapterSelector.Choose(candidates,
                candidate => candidate.InterfaceIndex,
                candidate => candidate.Gateways.Any(gateway => gateway.Contains('.')),
                NetworkAdapterSelector.ReadDefaultRoutes())
                ?? candidates.FirstOrDefault();
            if (selected is not null)
            {
                // Prefers an IPv4 address outside the 169.254 link-local range, then any address.
                string? address = selected.Ips.FirstOrDefault(value =>
                    value.Contains('.') && !value.StartsWith("169.254", StringComparison.Ordinal));
                return (new NetworkHealthSnapshot(selected.Description, "Connected",
                    address ?? selected.Ips.FirstOrDefault() ?? "Unknown",
                    selected.Gateways.FirstOrDefault() ?? "Unknown",
                    selected.Dns.Count == 0 ? "Unknown" : string.Join(", ", selected.Dns.Take(3)),
                    ReadAdapterSpeed(selected.Description)), ProbeState.Available);
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Network health scan unavailable: " + ex.Message);
            return (new NetworkHealthSnapshot("Network adapter unavailable", "Unknown",
                "Unknown", "Unknown", "Unknown", "Unknown"), ProbeState.Unavailable);
        }
        return (new NetworkHealthSnapshot("No active IP adapter", "Disconnected",
            "Unknown", "Unknown", "Unknown", "Unknown"), ProbeState.Available);
    }

    /// <summary>
    /// The description is escaped because it is embedded in a quoted WQL literal. Speed is in bits
    /// per second; for example, 1,000,000,000 becomes "1000 Mbps". The first positive value wins.
    /// </summary>
    private static string ReadAdapterSpeed(string description)
    {
        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                "SELECT Speed FROM Win32_NetworkAdapter WHERE NetEnabled=True " +
                "AND Description='" + SystemQueryHelper.EscapeWql(description) + "'");
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                double? speed = ReadDouble(item["Speed"]);
                if (speed is > 0) return $"{speed.Value / 1_000_000:0} Mbps";
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning("Network adapter speed unavailable: " + ex.Message);
        }
        return "Unknown";
    }

    /// <summary>
    /// Queries the core services plus five more with one OR filter. Services not installed simply
    /// do not appear. An exception gives Partial, and an empty result overrides that with
    /// Unavailable. IsCore is matched case-insensitively.
    /// </summary>
    private static (IReadOnlyList<ServiceHealthItem> Items, ProbeState State) ReadImportantServices()
    {
        IEnumerable<string> names = DiagnosticHealthService.CoreServiceNames
            .Concat(["Dnscache", "Dhcp", "mpssvc", "wuauserv", "BITS"]);
        var items = new List<ServiceHealthItem>();
        var state = ProbeState.Available;
        try
        {
            string filter = string.Join(" OR ", names.Select(name => "Name='" + name + "'"));
            using var searcher = SystemQueryHelper.CreateSearcher(
                "SELECT Name, DisplayName, State, StartMode FROM Win32_Service WHERE " + filter);
            foreach (var item in SystemQueryHelper.EnumerateResults(searcher))
            {
                string name = item["Name"]?.ToString() ?? "Unknown";
                items.Add(new ServiceHealthItem(
                    name,
                    item["DisplayName"]?.ToString() ?? name,
                    item["State"]?.ToString() ?? "Unknown",
                    item["StartMode"]?.ToString() ?? "Unknown",
                    DiagnosticHealthService.CoreServiceNames.Contains(name, StringComparer.OrdinalIgnoreCase)));
            }
        }
        catch (Exception ex)
        {
            state = ProbeState.Partial;
            DiagnosticsLog.Warning("Important service scan unavailable: " + ex.Message);
        }
        if (items.Count == 0) state = ProbeState.Unavailable;
        return (items.OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(), state);
    }

    /// <summary>
    /// WMI returns these as arrays, or null when empty. Anything that is not an array gives an
    /// empty list, and blank entries are dropped.
    /// </summary>
    private static List<string> ReadStringArray(object? value)
    {
        if (value is not Array values) return [];
        return values.Cast<object>().Select(item => item?.ToString())
            .Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item!).ToList();
    }

    /// <summary>
    /// Translates MSFT_PhysicalDisk MediaType codes; other codes and null read as Unspecified.
    /// </summary>
    internal static string MediaTypeText(int? value) => value switch
    {
        3 => "HDD",
        4 => "SSD",
        5 => "SCM",
        _ => "Unspecified"
    };

    /// <summary>
    /// Translates HealthStatus codes; other codes and null read as Unknown.
    /// </summary>
    internal static string HealthStatusText(int? value) => value switch
    {
        0 => "Healthy",
        1 => "Warning",
        2 => "Unhealthy",
        _ => "Unknown"
    };

    /// <summary>
    /// Unrecognised codes are shown as their number, so the information is kept.
    /// </summary>
    internal static string OperationalStatusText(int? value) => value switch
    {
        2 => "OK",
        3 => "Degraded",
        4 => "Stressed",
        5 => "Predictive failure",
        6 => "Error",
        7 => "Non-recoverable error",
        11 => "In service",
        12 => "No Contact",
        13 => "Lost communication",
        _ => value?.ToString() ?? "Unknown"
    };

    /// <summary>
    /// Codes without specific text fall back to a message that includes the number.
    /// </summary>
    internal static string DeviceManagerErrorText(int code) => code switch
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
    /// Collapses line breaks and runs of spaces so a message fits one line. Example: "a" followed
    /// by four spaces and "b" becomes "a  b" after one pass and "a b" after the next. Tabs are left
    /// alone.
    /// </summary>
    private static string NormalizeMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "No event message was provided.";
        string text = message.Replace("\r", " ").Replace("\n", " ");
        while (text.Contains("  ", StringComparison.Ordinal))
            text = text.Replace("  ", " ", StringComparison.Ordinal);
        return text.Trim();
    }

    /// <summary>
    /// Parses the invariant-culture text form, so any numeric WMI type or numeric string converts.
    /// Null or non-numeric input gives null.
    /// </summary>
    internal static double? ReadDouble(object? value) =>
        value is not null
        && double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            ? number : null;

    /// <summary>
    /// A value outside int range, such as a large unsigned number, fails to parse and gives null.
    /// </summary>
    internal static int? ReadInt(object? value) =>
        value is not null
        && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? number : null;

    /// <summary>
    /// One IP-enabled adapter configuration as read from WMI, with an interface index that may be
    /// null.
    /// </summary>
    private sealed record NetworkCandidate(int? InterfaceIndex, string Description,
        List<string> Ips, List<string> Gateways, List<string> Dns);
}
