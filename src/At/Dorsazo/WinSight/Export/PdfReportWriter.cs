/*
 * Renders a report snapshot as an A4 PDF with QuestPDF and writes it either to a file path or to
 * an open stream. Both Write overloads build the same document through CreateDocument, so a layout
 * change there applies to both outputs. The page has a title header, a two-column table of the
 * snapshot rows, a metadata table of its footnotes and a right-aligned footer with the generation
 * value; content that outgrows a page flows onto further pages that repeat the header and footer.
 */
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace At.Dorsazo.WinSight.Export;

public static class PdfReportWriter
{
    public static void Write(string path, ReportSnapshot snapshot)
    {
        CreateDocument(snapshot).GeneratePdf(path);
    }

    /// <summary>
    /// Writes the report PDF to an already open <paramref name="stream"/> using the same
    /// QuestPDF document pipeline as the file export path.
    /// </summary>
    public static void Write(Stream stream, ReportSnapshot snapshot)
    {
        CreateDocument(snapshot).GeneratePdf(stream);
    }

    private static Document CreateDocument(ReportSnapshot snapshot)
    {
        // QuestPDF will not generate a document until a license type is set, so it is assigned
        // before every build; the setting applies to the whole process.
        QuestPDF.Settings.License = LicenseType.Community;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(10.5f));

                page.Header().Column(header =>
                {
                    header.Item().Text("WinSight Report").FontSize(22).SemiBold();
                    header.Item().Text("Windows diagnostics and licensing report").FontSize(10).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Relative widths 2 and 5 give the key 2/7 and the value 5/7 of the
                            // table; on A4 (about 595 points wide) minus two 28-point margins,
                            // that is roughly 154 and 385 points.
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(5);
                        });

                        // QuestPDF repeats a table header on every page the table spans.
                        table.Header(header =>
                        {
                            header.Cell().Element(PdfHeaderCell).Text("Key").SemiBold();
                            header.Cell().Element(PdfHeaderCell).Text("Value").SemiBold();
                        });

                        foreach (var row in snapshot.Rows)
                        {
                            table.Cell().Element(PdfBodyCell).Text(row.Key);
                            // A null value is shown as Unknown rather than as an empty cell.
                            table.Cell().Element(PdfBodyCell).Text(row.Value ?? "Unknown");
                        }
                    });

                    col.Item().PaddingTop(14).Text("Report Metadata").FontSize(12).SemiBold();
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(5);
                        });

                        // This table has no header row; bold text and the shaded key cell set the
                        // footnote keys apart.
                        foreach (var row in snapshot.Footnotes)
                        {
                            table.Cell().Element(PdfMetaKeyCell).Text(row.Key).SemiBold();
                            table.Cell().Element(PdfMetaValueCell).Text(row.Value);
                        }
                    });
                });

                page.Footer()
                    .AlignRight()
                    .Text(txt =>
                    {
                        txt.Span("Generated ").FontColor(Colors.Grey.Darken1);
                        txt.Span(snapshot.Metadata.Generated).FontColor(Colors.Grey.Darken1);
                    });
            });
        });
    }

    /// <summary>
    /// These are cell styling helpers passed to Element. Each one adds border, background and
    /// padding, then returns the inner container that receives the text.
    /// </summary>
    private static IContainer PdfHeaderCell(IContainer container) =>
        container.Border(1).BorderColor("#D6DDD9").Background("#E4F2EA").PaddingVertical(6).PaddingHorizontal(8);

    private static IContainer PdfBodyCell(IContainer container) =>
        container.BorderBottom(1).BorderColor("#DDE4E0").PaddingVertical(6).PaddingHorizontal(8);

    private static IContainer PdfMetaKeyCell(IContainer container) =>
        container.Background("#F5F8F6").Border(1).BorderColor("#DDE4E0").PaddingVertical(6).PaddingHorizontal(8);

    private static IContainer PdfMetaValueCell(IContainer container) =>
        container.Border(1).BorderColor("#DDE4E0").PaddingVertical(6).PaddingHorizontal(8);
}
