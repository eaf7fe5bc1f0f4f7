/*
 * Renders a report snapshot as a single A4 PDF file at the given path, using QuestPDF's fluent
 * layout. Write lays out four parts: a title header, a two-column key/value table built from the
 * snapshot rows, a second table built from the footnotes, and a right-aligned footer with the
 * generation stamp. The four private helpers style the cells, and each is applied through Element.
 * The license must be set before the document is built, and GeneratePdf writes the file only once
 * the whole layout lambda has been composed.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WinSightCs.Export;

public static class PdfReportWriter
{
    public static void Write(string path, ReportSnapshot snapshot)
    {
        // QuestPDF will not generate a document until a license type is chosen, and this is global
        // static state, so it is assigned on every call.
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(10.5f));
                page.Header().Column(header =>
                {
                    header.Item().Text("WinSight Report").FontSize(22).SemiBold();
                    header.Item().Text("Windows diagnostics and licensing report")
                        .FontSize(10).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The relative widths split the content 2:5. On A4 (about 595pt wide)
                            // less two 28pt margins, that leaves 539pt: about 154pt for keys and
                            // 385pt for values.
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(5);
                        });

                        // QuestPDF repeats table header cells at the top of each page when the
                        // table runs past one page.
                        table.Header(header =>
                        {
                            header.Cell().Element(PdfHeaderCell).Text("Key").SemiBold();
                            header.Cell().Element(PdfHeaderCell).Text("Value").SemiBold();
                        });

                        foreach (var row in snapshot.Rows)
                        {
                            table.Cell().Element(PdfBodyCell).Text(row.Key);
                            // A null value prints as "Unknown", the same fallback the CSV and HTML
                            // exporters use.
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

                        // This metadata table has no header row; the bold key on a shaded cell
                        // marks each entry instead.
                        foreach (var row in snapshot.Footnotes)
                        {
                            table.Cell().Element(PdfMetaKeyCell).Text(row.Key).SemiBold();
                            table.Cell().Element(PdfMetaValueCell).Text(row.Value);
                        }
                    });
                });

                page.Footer().AlignRight().Text(txt =>
                {
                    txt.Span("Generated ").FontColor(Colors.Grey.Darken1);
                    // The footer text is taken as given from the snapshot metadata, with no
                    // formatting applied here.
                    txt.Span(snapshot.Metadata.Generated).FontColor(Colors.Grey.Darken1);
                });
            });
        }).GeneratePdf(path);
    }

    /// <summary>
    /// Header cells are boxed and tinted, while body cells get only a bottom rule, so data rows
    /// read as ruled lines beneath a framed header.
    /// </summary>
    private static IContainer PdfHeaderCell(IContainer container) =>
        container.Border(1)
            .BorderColor("#D6DDD9")
            .Background("#E4F2EA")
            .PaddingVertical(6)
            .PaddingHorizontal(8);

    private static IContainer PdfBodyCell(IContainer container) =>
        container.BorderBottom(1)
            .BorderColor("#DDE4E0")
            .PaddingVertical(6)
            .PaddingHorizontal(8);

    /// <summary>
    /// Metadata keys sit on a light background so they stand apart from the boxed value cell beside
    /// them.
    /// </summary>
    private static IContainer PdfMetaKeyCell(IContainer container) =>
        container.Background("#F5F8F6")
            .Border(1)
            .BorderColor("#DDE4E0")
            .PaddingVertical(6)
            .PaddingHorizontal(8);

    private static IContainer PdfMetaValueCell(IContainer container) =>
        container.Border(1)
            .BorderColor("#DDE4E0")
            .PaddingVertical(6)
            .PaddingHorizontal(8);
}
