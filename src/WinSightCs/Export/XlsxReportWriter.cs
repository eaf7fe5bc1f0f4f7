/*
 * Writes one worksheet with a bold Key/Value header and a row per snapshot row, then a blank row,
 * a bold Report Metadata heading and the footnote pairs. Columns are sized to content before
 * saving.
 */
using ClosedXML.Excel;

namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Writes redacted report snapshots as a native Excel workbook.
/// </summary>
public static class XlsxReportWriter
{
    public static void Write(string path, ReportSnapshot snapshot)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("WinSight");
        sheet.Cell(1, 1).Value = "Key";
        sheet.Cell(1, 2).Value = "Value";
        sheet.Range(1, 1, 1, 2).Style.Font.Bold = true;

        int row = 2;
        foreach (var item in snapshot.Rows)
        {
            sheet.Cell(row, 1).Value = item.Key;
            sheet.Cell(row, 2).Value = item.Value ?? "Unknown";
            row++;
        }

        // Leaves a gap row: with three data rows in rows 2 to 4, row 5 stays empty, the heading
        // goes on 6 and footnotes start at 7.
        row++;
        sheet.Cell(row, 1).Value = "Report Metadata";
        sheet.Cell(row, 1).Style.Font.Bold = true;
        row++;
        foreach (var item in snapshot.Footnotes)
        {
            sheet.Cell(row, 1).Value = item.Key;
            sheet.Cell(row, 2).Value = item.Value;
            row++;
        }

        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }
}
