/*
 * Tests DiagnosticHealthService's verdict for each area, the status texts
 * AdvancedDiagnosticsService writes for disks and devices, and how CrashEventClassifier names and
 * groups crash events. Most cases build a DiagnosticSnapshot, often the shared sample from
 * DiagnosticReportTests, and read one signal of the summary. A recurring rule is that a partial or
 * unavailable probe turns a result free of problems into Unknown, while positive evidence still
 * counts. The grouping test traces ten events through the time windows and per-kind limits that
 * decide which events form one incident.
 */
using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;

namespace WinSight.Tests;

// The diagnostics health summary, the collector texts it judges, and crash grouping.
public class DiagnosticRulesTests
{
    [Fact]
    public void Diagnostic_health_summary_rates_each_area_and_the_worst_wins()
    {
        // Removing the crash and the driver issue leaves every area of the sample Good, so the
        // overall result must be Good. The second evaluation keeps both and shows that they lift
        // the whole summary to Attention.
        var clean = DiagnosticReportTests.SampleSnapshot() with { Crashes = [], CrashCount7Days = 0, DriverIssues = [] };
        var cleanSummary = DiagnosticHealthService.Evaluate(clean);
        Assert.Equal(HealthSeverity.Good, cleanSummary.Overall);
        Assert.All(
            new[] { cleanSummary.Performance, cleanSummary.Crashes, cleanSummary.Drivers, cleanSummary.EventLog, cleanSummary.Storage, cleanSummary.Services },
            signal => Assert.Equal(HealthSeverity.Good, signal.Severity));

        var troubled = DiagnosticHealthService.Evaluate(DiagnosticReportTests.SampleSnapshot());
        Assert.Equal(HealthSeverity.Attention, troubled.Overall);
        Assert.Equal((HealthSeverity.Attention, DiagnosticSignalCode.CrashesDetected), (troubled.Crashes.Severity, troubled.Crashes.Code));
        // The signal carries the count as a format argument for its text, here the sample's single
        // crash.
        Assert.Equal(new object[] { 1 }, troubled.Crashes.Args);
        Assert.Equal((HealthSeverity.Attention, DiagnosticSignalCode.DriverIssues), (troubled.Drivers.Severity, troubled.Drivers.Code));
    }

    // The texts the storage collector writes must be judged by ClassifyDisk and be translatable.
    [Theory]
    [InlineData(0, 2, HealthSeverity.Good)]        // Healthy, OK
    [InlineData(0, 11, HealthSeverity.Good)]       // Healthy, In service
    [InlineData(0, 3, HealthSeverity.Attention)]   // Degraded
    [InlineData(0, 4, HealthSeverity.Attention)]   // Stressed
    [InlineData(0, 5, HealthSeverity.Attention)]   // Predictive failure
    [InlineData(0, 6, HealthSeverity.Attention)]   // Error
    [InlineData(0, 7, HealthSeverity.Attention)]   // Non-recoverable error
    [InlineData(0, 12, HealthSeverity.Attention)]  // No Contact
    [InlineData(0, 13, HealthSeverity.Attention)]  // Lost communication
    [InlineData(1, 2, HealthSeverity.Attention)]   // Warning health
    [InlineData(2, 2, HealthSeverity.Attention)]   // Unhealthy health
    [InlineData(null, 2, HealthSeverity.Unknown)]  // health not read
    public void Storage_collector_texts_are_classified_and_translatable(int? healthCode, int operationalCode, HealthSeverity expected)
    {
        // The storage collector's texts go straight into ClassifyDisk. The operational column is
        // prefixed with OK and a comma, so one bad state in a list must still win over a good one.
        // KeyFor must also find each text in the Disk domain, or it could not be shown translated.
        var health = AdvancedDiagnosticsService.HealthStatusText(healthCode);
        var operational = AdvancedDiagnosticsService.OperationalStatusText(operationalCode);

        Assert.Equal(expected, DiagnosticHealthService.ClassifyDisk(new StorageHealthItem("Disk 0", "SSD", health, "OK, " + operational, 512)));
        Assert.NotNull(DisplayValues.KeyFor(ValueDomain.Disk, health));
        Assert.NotNull(DisplayValues.KeyFor(ValueDomain.Disk, operational));
    }

    [Theory]
    [InlineData(ProbeState.Available, "Running", "Running", "Running", HealthSeverity.Good, 0)]
    [InlineData(ProbeState.Partial, "Running", "Running", "Running", HealthSeverity.Unknown, 0)]
    [InlineData(ProbeState.Available, "Running", "Running", null, HealthSeverity.Unknown, 0)]
    [InlineData(ProbeState.Available, "Running", "Unknown", "Running", HealthSeverity.Unknown, 0)]
    [InlineData(ProbeState.Partial, "Stopped", "Running", "Start Pending", HealthSeverity.Attention, 2)]
    public void Core_services_are_good_only_when_all_three_are_seen_running(
        ProbeState probe, string rpcSs, string eventLog, string? winmgmt, HealthSeverity expected, int problems)
    {
        // BITS is stopped but not flagged as core, so it never counts as a problem. The event log
        // service is written in lower case, which must still match.
        var services = new List<ServiceHealthItem>
        {
            new("RpcSs", "RPC", rpcSs, "Auto", true),
            new("eventlog", "Event Log", eventLog, "Auto", true),
            new("BITS", "Background Intelligent Transfer", "Stopped", "Manual", false),
        };
        // Leaving Winmgmt out tests that a core service that is never seen is Unknown, not Good.
        if (winmgmt is not null)
            services.Add(new("Winmgmt", "WMI", winmgmt, "Auto", true));

        // Traced by the rows: all three services running under an Available probe is Good. The
        // same under a Partial probe, with Winmgmt missing, or with an Unknown state is Unknown. A
        // stopped and a start-pending core service give Attention even under a Partial probe.
        var signal = DiagnosticHealthService.EvaluateServices(services, probe);

        Assert.Equal(expected, signal.Severity);
        // CountServiceProblems takes no probe state. Stopped and start-pending core services make
        // two in the last row, while an Unknown state or a missing service adds nothing.
        Assert.Equal(problems, DiagnosticHealthService.CountServiceProblems(services));
    }

    [Theory]
    [InlineData(ProbeState.Available, 14, 0, 0, HealthSeverity.Good, HealthSeverity.Good)]
    [InlineData(ProbeState.Available, 15, 0, 0, HealthSeverity.Attention, HealthSeverity.Good)]
    [InlineData(ProbeState.Partial, 15, 0, 0, HealthSeverity.Attention, HealthSeverity.Unknown)]
    [InlineData(ProbeState.Partial, 3, 0, 0, HealthSeverity.Unknown, HealthSeverity.Unknown)]
    [InlineData(ProbeState.Partial, 0, 4, 0, HealthSeverity.Unknown, HealthSeverity.Unknown)]
    [InlineData(ProbeState.Unavailable, 0, 0, 2, HealthSeverity.Unknown, HealthSeverity.Attention)]
    public void Event_log_and_crash_verdicts_follow_the_probe_state(
        ProbeState probe, int errors, int warnings, int crashes, HealthSeverity expectedEventLog, HealthSeverity expectedCrashes)
    {
        // Under an Available probe, 14 errors are still Good and 15 need attention. A Partial
        // probe cannot prove the log is free of problems, so 3 errors or 4 warnings give Unknown,
        // but 15 errors still give Attention. Crashes follow the same pattern: zero under a
        // non-Available probe is Unknown, while two are Attention even with the probe unavailable.
        var summary = DiagnosticHealthService.Evaluate(new DiagnosticSnapshot
        {
            Probes = new DiagnosticProbeStatus { EventLogs = probe },
            ErrorCount7Days = errors,
            WarningCount7Days = warnings,
            CrashCount7Days = crashes,
        });

        Assert.Equal(expectedEventLog, summary.EventLog.Severity);
        // The code is ErrorsFound exactly when the event log needs attention, and only then.
        Assert.Equal(expectedEventLog == HealthSeverity.Attention, summary.EventLog.Code == DiagnosticSignalCode.ErrorsFound);
        Assert.Equal(expectedCrashes, summary.Crashes.Severity);
    }

    [Fact]
    public void Device_error_codes_with_their_own_text_are_exactly_the_known_codes()
    {
        // Every code from 0 to 99 is asked for its text. A code with no text of its own gets the
        // generic fallback, so the codes left over are those with their own text.
        var withOwnText = Enumerable.Range(0, 100)
            .Where(code => AdvancedDiagnosticsService.DeviceManagerErrorText(code) != $"Device Manager error code {code}");

        // Assert.Equal compares sequences element by element, so KnownDeviceErrorCodes must list
        // the same codes in ascending order, as Where yields them.
        Assert.Equal(AdvancedDiagnosticsService.KnownDeviceErrorCodes, withOwnText);
    }

    [Theory]
    [InlineData("System", "Microsoft-Windows-Kernel-Power", 41, CrashEventKind.KernelPower, "x", null)]
    [InlineData("system", "eventlog", 6008, CrashEventKind.UnexpectedShutdown, "x", null)]
    [InlineData("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001, CrashEventKind.BugCheck, "x", null)]
    [InlineData("Application", "Application Error", 1000, CrashEventKind.ApplicationError, " tool.exe ", "tool.exe")]
    [InlineData("Application", "Application Hang", 1002, CrashEventKind.ApplicationHang, " ", null)]
    [InlineData("Application", ".NET Runtime", 1026, CrashEventKind.DotNetRuntime, "\nApplication: tool.exe\nFramework Version: v4.0", "tool.exe")]
    [InlineData("Application", ".NET Runtime", 1026, CrashEventKind.DotNetRuntime, "Description: The process was terminated.", null)]
    [InlineData("System", "Application Error", 1000, null, "x", null)]
    [InlineData("Application", "Microsoft-Windows-Kernel-Power", 41, null, "x", null)]
    [InlineData("Application", "Application Error", 1001, null, "x", null)]
    public void Crash_events_are_classified_and_name_their_process(
        string log, string source, int eventId, CrashEventKind? expectedKind, string firstProperty, string? expectedProcess)
    {
        // Log name and source match in any case, but a kind needs its own log, source and event ID
        // together. The last three rows each change one of these and get null.
        var kind = CrashEventClassifier.Classify(log, source, eventId);

        Assert.Equal(expectedKind, kind);
        // For application errors the process name is the trimmed first property, and blank text
        // gives null. For .NET Runtime events it is the value after the Application label, and
        // text without that label gives null. Kinds without a process also give null.
        if (kind is { } known)
            Assert.Equal(expectedProcess, CrashEventClassifier.GetProcessName(known, [firstProperty]));
    }

    [Fact]
    public void Crash_grouping_joins_one_incident_and_keeps_others_apart()
    {
        // Traced: the kernel-power event at t0 seeds an incident that the bug check two minutes
        // later joins, and the unexpected shutdown at eleven minutes misses it. At thirty minutes
        // the application error seeds a second incident, which the .NET event forty seconds later
        // joins with a process name that differs only in case. The later KernelPower and
        // DotNetRuntime events find their kind already taken and stand alone. The .NET event 61
        // seconds after its seed falls outside the application window.
        var t0 = new DateTime(2024, 10, 6, 8, 0, 0);
        var events = new List<CrashEventSignature>
        {
            new(CrashEventKind.DotNetRuntime, t0.AddMinutes(30).AddSeconds(40), "TOOL.exe"), // 0: joins 3
            new(CrashEventKind.KernelPower, t0),                                              // 1: seed
            new(CrashEventKind.UnexpectedShutdown, t0.AddMinutes(11)),                        // 2: past the 10-minute window
            new(CrashEventKind.ApplicationError, t0.AddMinutes(30), "tool.exe"),              // 3: seed
            new(CrashEventKind.BugCheck, t0.AddMinutes(2)),                                   // 4: joins 1
            new(CrashEventKind.ApplicationHang, t0.AddMinutes(30).AddSeconds(5), "tool.exe"), // 5: hangs stand alone
            new(CrashEventKind.DotNetRuntime, t0.AddMinutes(30).AddSeconds(45), "tool.exe"),  // 6: kind already in 3's group
            new(CrashEventKind.KernelPower, t0.AddSeconds(30)),                              // 7: kind already in 1's group
            new(CrashEventKind.ApplicationError, t0.AddMinutes(40), "other.exe"),             // 8: seed
            new(CrashEventKind.DotNetRuntime, t0.AddMinutes(41).AddSeconds(1), "other.exe"),  // 9: 61 s after its seed
        };

        var groups = CrashEventClassifier.Group(events);

        // Groups come out in the order of their earliest event, and the arrays also fix the order
        // of indexes inside each group, so a change to either order fails.
        Assert.Equal(
            new[] { new[] { 4, 1 }, new[] { 7 }, new[] { 2 }, new[] { 3, 0 }, new[] { 5 }, new[] { 6 }, new[] { 8 }, new[] { 9 } },
            groups.Select(group => group.ToArray()));
    }
}
