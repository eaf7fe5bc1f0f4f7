/*
 * Builds one sample diagnostics snapshot full of personal identifiers and checks how
 * DiagnosticRedactor and DiagnosticReportBuilder treat it. The rules tests in this project start
 * from SampleSnapshot too. A report passes through Redact first and then through the builder
 * chosen by file extension, and ScrubIdentifiers is also tested alone on single strings. A last
 * test marks probes as partial or unavailable and checks that the Markdown and JSON output call
 * unproven figures unknown instead of zero.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Models;

namespace WinSight.Tests;

// The diagnostics report, redacted for sharing. The health summaries in it come from the
// English catalogue (Loc.English), so this class shares the Loc collection.
[Collection("Loc")]
public class DiagnosticReportTests
{
    /// <summary>
    /// The identity the redactor is told to mask. Each of the three also appears inside the
    /// sample's texts, so the tests can check that none of them survives.
    /// </summary>
    private const string User = "alice";
    private const string Machine = "DESK-7";
    private const string Profile = @"C:\Users\alice";

    /// <summary>
    /// Each counted area holds one item, such as one error, one crash and one driver issue, so a
    /// redacted report still has something to show. Callers pass probe states for tests of
    /// incomplete data and use with to clear lists.
    /// </summary>
    internal static DiagnosticSnapshot SampleSnapshot(DiagnosticProbeStatus? probes = null) => new()
    {
        Probes = probes ?? new DiagnosticProbeStatus(),
        CapturedAt = new DateTime(2024, 10, 7, 9, 30, 0),
        Performance = new PerformanceSnapshot(12, 40, 6.4, 16, 3, 1.5, 210, "chrome", 812),
        Errors =
        [
            new DiagnosticEventItem(new DateTime(2024, 10, 6, 8, 0, 0), "Error", "Application", "App alice", 1000,
                @"Faulting module C:\Users\alice\AppData\Local\x.dll on DESK-7 from 10.0.0.5, mail bob@example.com, SID S-1-5-21-11-22-33-1001, MAC 00-1A-2B-3C-4D-5E"),
        ],
        Crashes =
        [
            new DiagnosticEventItem(new DateTime(2024, 10, 6, 8, 0, 0), "Error", "Application", "Application Error", 1000, "Faulting application tool.exe", true),
        ],
        DriverIssues = [new DriverIssueItem("Receiver of alice", "USB", 43, "Device reported a problem", "Error", @"USB\VID_046D&PID_C52B\5&2A3B&0&1")],
        StartupItems = [new StartupItem("OneDrive", "\"C:\\Users\\alice\\AppData\\Local\\OneDrive.exe\" /background", "Current user")],
        StorageHealth = [new StorageHealthItem("Samsung SSD", "SSD", "Healthy", "OK", 476.9)],
        Network = new NetworkHealthSnapshot("Ethernet", "Connected", "192.168.1.20", "192.168.1.1", "192.168.1.1, fe80::1", "1 Gbps"),
        Services =
        [
            new ServiceHealthItem("EventLog", "Windows Event Log", "Running", "Auto", true),
            new ServiceHealthItem("RpcSs", "Remote Procedure Call (RPC)", "Running", "Auto", true),
            new ServiceHealthItem("Winmgmt", "Windows Management Instrumentation", "Running", "Auto", true),
        ],
        Reliability = [new ReliabilityDay(new DateTime(2024, 10, 6), 1, 1, 0)],
        ErrorCount7Days = 1,
        CrashCount7Days = 1,
    };

    [Theory]
    [InlineData(".md", "# WinSight Diagnostics")]
    [InlineData(".TXT", "WinSight Diagnostics")]
    [InlineData(".Json", "{")]
    [InlineData(".log", "# WinSight Diagnostics")]
    public void Diagnostic_report_shared_in_each_format_carries_no_identifiers(string extension, string start)
    {
        var shared = DiagnosticRedactor.Redact(SampleSnapshot(), User, Machine, Profile);

        // Extension matching ignores case, as .TXT and .Json show. An extension with no format of
        // its own, such as .log, yields Markdown.
        var report = DiagnosticReportBuilder.ForFileExtension(shared, extension);
        // System.Text.Json escapes < and > by default, so the JSON is rewritten with relaxed
        // escaping before the placeholder text can be searched for.
        if (start == "{")
            report = JsonNode.Parse(report)!.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        Assert.StartsWith(start, report);
        Assert.Contains("Samsung SSD", report);
        Assert.Contains("Windows Management Instrumentation", report);
        Assert.Contains("<user profile>", report);
        Assert.Contains(DiagnosticRedactor.Redacted, report);
        // The network prefix covers the sample's address, gateway and DNS entries at once, and the
        // last item is the instance part of the device path. The comparison ignores case, so an
        // upper-case copy of the user name also fails.
        foreach (var secret in new[] { User, Machine, "10.0.0.5", "192.168.1", "bob@example.com", "S-1-5-21-", "00-1A-2B", "fe80::1", "2A3B" })
            Assert.DoesNotContain(secret, report, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each row is one rule. The own profile path becomes the profile placeholder, and other
    /// profile folders lose only their folder name while Public stays. Names match only as whole
    /// words, in any case. A trailing dot stays outside the email mask. Only domain SIDs and
    /// non-loopback addresses are masked, and ports, version-like numbers and clock times survive.
    /// A device path loses its instance part.
    /// </summary>
    [Theory]
    [InlineData(@"Open C:\Users\alice\Documents\a.txt", @"Open <user profile>\Documents\a.txt")]
    [InlineData(@"Open C:\Users\alicebob\x and C:\Users\Bob Smith\Desktop", @"Open C:\Users\<user>\x and C:\Users\<user>\Desktop")]
    [InlineData(@"C:\Users\Public\Documents\x", @"C:\Users\Public\Documents\x")]
    [InlineData("Logon of ALICE on desk-7; malice kept", "Logon of <user> on <computer>; malice kept")]
    [InlineData("mail bob.smith@example.co.uk.", "mail <email>.")]
    [InlineData("SID S-1-5-21-11-22-33-1001, system S-1-5-18", "SID <sid>, system S-1-5-18")]
    [InlineData("MAC 00:1a:2b:3c:4d:5e", "MAC <mac address>")]
    [InlineData("peer 10.0.0.5:443, local 127.0.0.1, version 1.2.3.4, 1.2.3.4.5", "peer <ip address>:443, local 127.0.0.1, version 1.2.3.4, 1.2.3.4.5")]
    [InlineData("peer fe80::1c2b:3a4d%12 loopback ::1 at 12:30:45", "peer <ip address> loopback ::1 at 12:30:45")]
    [InlineData(@"device USB\VID_046D&PID_C52B\5&2A3B&0&1.", @"device USB\VID_046D&PID_C52B.")]
    public void Redaction_masks_each_kind_of_identifier_in_text(string text, string expected) =>
        Assert.Equal(expected, DiagnosticRedactor.ScrubIdentifiers(text, User, Machine, Profile));

    [Fact]
    public void Unproven_probes_are_reported_as_unknown_never_as_zero()
    {
        // Event logs and startup items are partial and drivers are unavailable, while the lists
        // those probes fill are emptied. Any 'none detected' line would then claim a result that
        // the probes cannot prove.
        var snapshot = SampleSnapshot(new DiagnosticProbeStatus
        {
            EventLogs = ProbeState.Partial,
            Drivers = ProbeState.Unavailable,
            StartupItems = ProbeState.Partial,
        }) with
        {
            DriverIssues = [],
            StartupItems = [],
        };

        var markdown = DiagnosticReportBuilder.ToMarkdown(snapshot);
        // A partial probe's positive count is a lower bound; its zero proves nothing.
        Assert.Contains("| Errors (7 days) | 1 (incomplete) |", markdown);
        // The sample holds no warnings under a partial probe, so this zero turns into Unknown
        // rather than 0.
        Assert.Contains("| Warnings (7 days) | Unknown |", markdown);
        Assert.Contains("| Driver issues | Unknown |", markdown);
        // By the same rule, the reliability day's zero in its last column becomes Unknown, while
        // its two positive counts are marked incomplete.
        Assert.Contains("| 2024-10-06 | 1 (incomplete) | 1 (incomplete) | Unknown |", markdown);
        Assert.Contains("Event log data incomplete.", markdown);
        Assert.Contains("Driver scan data unavailable. Status: Unknown.", markdown);
        Assert.DoesNotContain("None detected in this snapshot.", markdown);
        Assert.DoesNotContain("No Device Manager driver problems detected.", markdown);
        Assert.DoesNotContain("No startup entries detected.", markdown);

        // In JSON an unproven figure is left out altogether, whereas the positive error count and
        // the reliability rows stay.
        var json = JsonNode.Parse(DiagnosticReportBuilder.ForFileExtension(snapshot, ".json"))!.AsObject();
        foreach (var unproven in new[] { "WarningCount7Days", "Warnings", "DriverIssues", "StartupItems" })
            Assert.Null(json[unproven]);
        Assert.Equal(1, (int)json["ErrorCount7Days"]!);
        Assert.Equal(1, json["Reliability"]!.AsArray().Count);
        Assert.Equal("Unknown", (string?)json["Health"]!["EventLog"]);
        Assert.Equal("Unknown", (string?)json["Health"]!["Drivers"]);
        // A crash count of one is positive evidence, so the crash area still needs attention
        // although the event-log probe behind it was partial.
        Assert.Equal("Attention", (string?)json["Health"]!["Crashes"]);
    }
}
