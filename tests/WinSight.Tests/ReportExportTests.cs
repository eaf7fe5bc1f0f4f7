using System.Globalization;
using System.Text.Json;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Models;
using ClosedXML.Excel;

namespace WinSight.Tests;

// The system report, built once by ReportSnapshotBuilder and written in every format.
public class ReportExportTests
{
    internal static MachineInfo SampleMachine() => new()
    {
        ProductName = "Windows 11 Pro",
        ProductId = "00330-80000-00000-AA123",
        ProductKey = "W269N-WFGWX-YVC9B-4J6C9-T83GX",
        OemKey = "Unavailable",
        Activation = "Activated",
        ActivationDescription = "Retail channel",
        InstalledKeySuffix = "T83GX",
        OsBuild = "26100.1742",
        EditionId = "Professional",
        InstallDate = new DateTime(2024, 3, 5, 14, 7, 9),
        UserName = "alice",
        ComputerName = "ALICE-PC",
        DeviceGuid = "5e1f0a4c-1111-2222-3333-444455556666",
        IpAddress = "192.168.1.20",
        MacAddress = "00-1A-2B-3C-4D-5E",
        CpuName = "Example CPU 9000",
        CpuMaxMhz = 3600,
        TotalRamRoundedGiB = 32,
        PrimaryGpu = "Example GPU",
        GpuDriverVersion = "31.0.15.3623",
        GpuDriverDate = new DateTime(2023, 6, 5),
        LastWindowsUpdate = new DateTime(2024, 10, 1),
        BatteryPercentage = "87",
        BatteryState = "Charging",
        Motherboard = "Example Board",
        Disks =
        {
            new DiskInfo { Id = "C:", TotalGB = 476.3, FreeGB = 120 },
            new DiskInfo { Id = "D:", TotalGB = 1000, FreeGB = 512 },
        },
    };

    /// <summary>
    /// Advanced mode and the version string are fixed, so every format renders the same rows.
    /// </summary>
    private static ReportSnapshot Snapshot(bool includeSensitive = false, MachineInfo? info = null, string drive = "C:") =>
        ReportSnapshotBuilder.Build(info ?? SampleMachine(), advancedMode: true, includeSensitive, "1.2.3", drive);

    public static TheoryData<string> TextFormats => new() { "txt", "md", "csv", "html", "json" };

    private static string Render(string format, ReportSnapshot snapshot) => format switch
    {
        "txt" => ReportExportBuilder.ToPlainText(snapshot),
        "md" => ReportExportBuilder.ToMarkdown(snapshot),
        "csv" => ReportExportBuilder.ToCsv(snapshot),
        "html" => ReportExportBuilder.ToHtml(snapshot),
        "json" => ReportExportBuilder.ToJson(snapshot),
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    [Theory]
    [MemberData(nameof(TextFormats))]
    public void System_report_in_each_text_format_carries_the_snapshot_redacted_for_sharing(string format)
    {
        var text = Render(format, Snapshot());

        Assert.Contains("Example CPU 9000 - 3600 MHz", text);
        Assert.Contains("32 GB", text);
        Assert.Contains("476.3 GB Total, 120 GB Free", text);
        // JSON keeps the battery section's raw fields; the other formats print the battery line.
        Assert.Contains(format == "json" ? "\"State\": \"Charging\"" : "87% - Charging", text);
        Assert.Contains("2024-03-05 14:07:09", text);
        // The redacted key keeps its five-group shape with only the last group visible.
        Assert.Contains("*****-*****-*****-*****-T83GX", text);
        Assert.Contains(DiagnosticRedactor.Redacted, text);
        // None of the identifying values, nor the leading groups of the IDs and key, may appear in
        // any format.
        foreach (var secret in new[] { "alice", "ALICE-PC", "192.168.1.20", "00-1A-2B-3C-4D-5E", "00330-80000", "W269N-WFGWX", "5e1f0a4c" })
            Assert.DoesNotContain(secret, text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Builder_redacts_identifiers_unless_sensitive_data_is_included(bool includeSensitive)
    {
        // ToDictionary throws on a repeated key, so this also requires every row key to be unique.
        var rows = Snapshot(includeSensitive).Rows.ToDictionary(row => row.Key, row => row.Value);
        var expected = includeSensitive
            ? new[] { "00330-80000-00000-AA123", "W269N-WFGWX-YVC9B-4J6C9-T83GX", "alice", "ALICE-PC", "192.168.1.20", "00-1A-2B-3C-4D-5E" }
            : new[] { DiagnosticRedactor.Redacted, "*****-*****-*****-*****-T83GX", DiagnosticRedactor.Redacted, DiagnosticRedactor.Redacted, DiagnosticRedactor.Redacted, DiagnosticRedactor.Redacted };

        Assert.Equal(expected, new[] { rows["Product ID"], rows["Installed Key (may be generic)"], rows["Current User"], rows["Computer Name"], rows["IP Address"], rows["MAC Address"] });
        // The key suffix and the activation line are always shown.
        Assert.Equal("Activated (Retail channel) - Installed key suffix: T83GX", rows["Activation"]);
        var footnotes = Snapshot(includeSensitive).Footnotes.ToDictionary(row => row.Key, row => row.Value);
        Assert.Equal(includeSensitive ? "Yes" : "No", footnotes["Sensitive Data Included"]);
    }

    /// <summary>
    /// A leading =, @ after spaces, or tab gets a ' prefix inside the quotes, so a spreadsheet
    /// shows the field as text. Embedded quotes are doubled.
    /// </summary>
    [Theory]
    [InlineData("=1+2", "\"'=1+2\"")]
    [InlineData("  @SUM(A1)", "\"'  @SUM(A1)\"")]
    [InlineData("\tcmd", "\"'\tcmd\"")]
    [InlineData("say \"hi\", ok", "\"say \"\"hi\"\", ok\"")]
    [InlineData("plain", "\"plain\"")]
    public void Csv_quotes_every_field_and_defuses_spreadsheet_formulas(string motherboard, string expectedField)
    {
        var info = SampleMachine();
        info.Motherboard = motherboard;

        var csv = ReportExportBuilder.ToCsv(Snapshot(info: info));

        // Each line ends with Environment.NewLine. The metadata follows after an empty line, under
        // its own "Meta,Value" header.
        Assert.StartsWith("Key,Value" + Environment.NewLine, csv);
        Assert.Contains("\"Motherboard\"," + expectedField + Environment.NewLine, csv);
        Assert.Contains(Environment.NewLine + Environment.NewLine + "Meta,Value" + Environment.NewLine, csv);
    }

    [Fact]
    public void Markdown_groups_rows_into_sections_and_escapes_values()
    {
        var info = SampleMachine();
        // A pipe becomes "\|", a backslash "\\", and CRLF two spaces, so the value stays on its
        // list-item line.
        info.Motherboard = "Board | Rev\r\nA \\ B";
        // The longest backtick run here is two, so the code-span fence must be three.
        info.EditionId = "Pro`fess``ional";

        var markdown = ReportExportBuilder.ToMarkdown(Snapshot(includeSensitive: true, info: info));

        var product = markdown.IndexOf("## Product & Activation", StringComparison.Ordinal);
        var windows = markdown.IndexOf("## Windows", StringComparison.Ordinal);
        var hardware = markdown.IndexOf("## Hardware & Network", StringComparison.Ordinal);
        Assert.True(product >= 0 && product < windows && windows < hardware);
        // A section with no rows is left out entirely.
        Assert.DoesNotContain("## Additional Details", markdown);
        Assert.True(markdown.IndexOf("- **Disk Space (C:):**", StringComparison.Ordinal) > hardware);
        // Pipes, backslashes and line breaks cannot leave the list item.
        Assert.Contains("- **Motherboard:** Board \\| Rev  A \\\\ B", markdown);
        // Key-like values are code spans fenced longer than any backtick run inside.
        Assert.Contains("- **Edition ID:** ```Pro`fess``ional```", markdown);
        // The warning banner appears only when sensitive data is included.
        Assert.Contains("> ⚠ This export includes personal/device identifiers", markdown);
        Assert.DoesNotContain("⚠", ReportExportBuilder.ToMarkdown(Snapshot(includeSensitive: false)));
    }

    [Fact]
    public void Xlsx_report_holds_every_row_and_the_metadata_block()
    {
        var snapshot = Snapshot();
        // A unique temp name keeps parallel runs from colliding. The finally removes the file even
        // when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"winsight-test-{Guid.NewGuid():N}.xlsx");
        try
        {
            XlsxReportWriter.Write(path, snapshot);

            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet("WinSight");
            // Layout: header in row 1, then rows from row 2 in snapshot order, one empty row, then
            // the "Report Metadata" title and the footnotes below it.
            Assert.Equal(("Key", "Value"), (sheet.Cell(1, 1).GetString(), sheet.Cell(1, 2).GetString()));
            var row = 2;
            foreach (var expected in snapshot.Rows)
            {
                Assert.Equal(expected.Key, sheet.Cell(row, 1).GetString());
                Assert.Equal(expected.Value, sheet.Cell(row, 2).GetString());
                row++;
            }

            Assert.True(sheet.Cell(row, 1).IsEmpty());
            Assert.Equal("Report Metadata", sheet.Cell(row + 1, 1).GetString());
            Assert.Equal(
                snapshot.Footnotes.Select(note => (note.Key, note.Value)),
                snapshot.Footnotes.Select((_, i) => (sheet.Cell(row + 2 + i, 1).GetString(), sheet.Cell(row + 2 + i, 2).GetString())));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Snapshot_compare_reads_an_earlier_json_export_and_lists_only_changed_fields()
    {
        // The earlier report is read back the way the Compare card does it: plain deserialization.
        var earlier = JsonSerializer.Deserialize<ReportSnapshot>(ReportExportBuilder.ToJson(Snapshot(drive: "D:")))!;
        var info = SampleMachine();
        info.TotalRamRoundedGiB = 64;
        info.Motherboard = "New | Board";

        var markdown = ReportSnapshotComparer.ToMarkdown(earlier, Snapshot(info: info, drive: "D:"));

        // Exactly two rows changed: RAM and motherboard. The pipe inside a changed value is
        // escaped in the table.
        Assert.Contains("- Changed fields: 2", markdown);
        Assert.Contains("| Motherboard | Example Board | New \\| Board |", markdown);
        Assert.Contains("| Total RAM | 32 GB | 64 GB |", markdown);
        Assert.Contains("No changes were found", ReportSnapshotComparer.ToMarkdown(earlier, Snapshot(drive: "D:")));
        // A row present on one side only is listed against "[not present]".
        Assert.Equal(
            new[]
            {
                new ReportDifference("Disk Space (C:)", "476.3 GB Total, 120 GB Free", "[not present]"),
                new ReportDifference("Disk Space (D:)", "[not present]", "1000 GB Total, 512 GB Free"),
            },
            ReportSnapshotComparer.Compare(Snapshot(drive: "C:"), earlier));
    }

    /// <summary>
    /// The percent is trimmed and must be a whole number. A state of "not available", spaces and
    /// all, gives NoBattery. includeState false drops the state.
    /// </summary>
    [Theory]
    [InlineData("87", "Charging", true, "87% - Charging")]
    [InlineData(" 87 ", "Charging", false, "87%")]
    [InlineData("87.5", "Charging", true, BatteryFormatter.NoBattery)]
    [InlineData("87", " not available ", true, BatteryFormatter.NoBattery)]
    public void Battery_line(string percent, string state, bool includeState, string expected) =>
        Assert.Equal(expected, BatteryFormatter.Format(percent, state, includeState));

    [Fact]
    public void Report_dates_are_iso_gregorian_whatever_the_culture()
    {
        var saved = CultureInfo.CurrentCulture;
        // Thai culture uses the Buddhist calendar (year 2567) and its own formats.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("th-TH");
        try
        {
            Assert.Equal("2024-03-05", ReportDates.Date(new DateTime(2024, 3, 5, 14, 7, 9)));
            Assert.Equal("2024-03-05 14:07:09", ReportDates.DateAndTime(new DateTime(2024, 3, 5, 14, 7, 9)));
            Assert.Equal("Unknown", ReportDates.Date(null));
            // A missing driver date reads "Unknown" inside the parentheses.
            Assert.Equal("1.0 (Unknown)", ReportDates.Driver("1.0", ReportDates.Date(null)));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }
}
