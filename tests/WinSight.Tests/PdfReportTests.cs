using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Models;
using UglyToad.PdfPig;

namespace WinSight.Tests;

public class PdfReportTests
{
    /// <summary>
    /// descriptionWords sets the length of one row's value, so a test can push the report past two
    /// pages.
    /// </summary>
    private static MachineInfo Machine(int descriptionWords) => new()
    {
        ProductName = "Windows 11 Pro",
        CpuName = "Example CPU 8-Core",
        TotalRamGiB = 31.8,
        Disks = [new DiskInfo { Id = "C:", TotalGB = 476.3, FreeGB = 120.5 }],
        Activation = "Activated",
        ActivationDescription = string.Join(" ", Enumerable.Range(0, descriptionWords).Select(i => $"word{i}")),
    };

    private static (int Pages, List<string> PageTexts) Render(MachineInfo info)
    {
        var snapshot = ReportSnapshotBuilder.Build(info, advancedMode: true, includeSensitive: false, "1.2.3", "C:");
        using var stream = new MemoryStream();
        PdfReportWriter.Write(stream, snapshot);
        // The first four bytes must be the PDF header "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(stream.ToArray(), 0, 4));
        // Rewind so PdfPig reads the stream from its start.
        stream.Position = 0;
        using var pdf = PdfDocument.Open(stream);
        // Each page becomes one string of words joined by single spaces, so the checks compare
        // words rather than layout.
        return (pdf.NumberOfPages, pdf.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToList());
    }

    [Fact]
    public void SystemReport_IsAReadablePdfHoldingEveryRow()
    {
        var info = Machine(3);
        var snapshot = ReportSnapshotBuilder.Build(info, true, false, "1.2.3", "C:");

        var (pages, texts) = Render(info);

        Assert.Equal(2, pages);
        var words = string.Join(" ", texts).Split(' ').ToHashSet();
        // Every word of every key and value must appear on some page. Wrapping may move words, but
        // it must not cut or lose them.
        Assert.All(snapshot.Rows.SelectMany(row => $"{row.Key} {row.Value}".Split(' ', StringSplitOptions.RemoveEmptyEntries)), word => Assert.Contains(word, words));
        Assert.Contains("476.3", snapshot.Rows.Single(row => row.Key == "Disk Space (C:)").Value);
    }

    [Fact]
    public void LongReport_BreaksOntoFurtherPages_WithHeaderAndFooterOnEach()
    {
        var (pages, texts) = Render(Machine(1200));

        Assert.True(pages > 2);
        // Every page but the last starts with the repeated title, subtitle and table header. The
        // last page holds the metadata block.
        Assert.All(texts.SkipLast(1), text => Assert.StartsWith("WinSight Report Windows diagnostics and licensing report Key Value", text));
        Assert.All(texts, text => Assert.Contains("WinSight Report", text));
        Assert.All(texts, text => Assert.Contains("Generated", text));
        // The final word of the 1200-word value is still present after the page breaks.
        Assert.Contains("word1199", string.Join(" ", texts));
        Assert.Contains("Report Metadata", texts[^1]);
    }
}
