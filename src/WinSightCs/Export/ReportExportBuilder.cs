/*
 * Turns a report snapshot into plain text, Markdown, CSV or HTML strings, each writing the
 * key/value rows first and the footnote metadata after. Only Markdown regroups the rows, sorting
 * them into fixed sections by checking each key against three case-insensitive sets, and it adds a
 * warning when the metadata flags sensitive data. Private helpers escape values for each format:
 * CSV quotes every field, HTML encodes through WebUtility, and Markdown flattens line breaks and
 * escapes pipes and backticks. In those three formats a null value becomes "Unknown".
 */
using System.Net;
using System.Text;

namespace WinSightCs.Export;

/// <summary>
/// Key is the text that Markdown sectioning and code-span formatting match against.
/// </summary>
public sealed record ReportRow(string Key, string Value);

/// <summary>
/// Generated is shown in the PDF footer, and SensitiveDataIncluded turns on the Markdown warning.
/// </summary>
public sealed record ReportMetadata(
    string Generated,
    string Mode,
    string AppVersion,
    bool SensitiveDataIncluded,
    string PrivacyMode);

public static class ReportExportBuilder
{
    public static string ToPlainText(ReportSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WinSight Report");
        sb.AppendLine("========================");
        foreach (var row in snapshot.Rows)
        {
            // Interpolating a null value yields an empty string, so a missing value leaves nothing
            // after the colon.
            sb.AppendLine($"{row.Key}: {row.Value}");
        }
        sb.AppendLine();
        sb.AppendLine("---");
        foreach (var note in snapshot.Footnotes)
        {
            sb.AppendLine($"{note.Key}: {note.Value}");
        }
        return sb.ToString();
    }

    public static string ToMarkdown(ReportSnapshot snapshot)
    {
        var rows = snapshot.Rows;
        // The match is case-insensitive but otherwise exact: "cpu" lands in Hardware & Network,
        // but "Disk Space (D:)" matches no set and goes to Additional Details.
        var productKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Product Name", "Product ID", "Installed Key (may be generic)", "OEM Key (BIOS)", "Build Version", "Activation"
        };
        var windowsKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Current User", "Computer Name", "Edition ID", "Install Date", "License Channel", "Windows Directory", "System Root", "OS Architecture"
        };
        var systemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CPU", "Total RAM", "Disk Space (C:)", "Graphics", "Motherboard", "Battery", "IP Address", "MAC Address", "Last Windows Update"
        };

        // These are deferred LINQ queries, so rows keep their snapshot order within each section
        // and are filtered only when each section is written.
        var productRows = rows.Where(r => productKeys.Contains(r.Key));
        var windowsRows = rows.Where(r => windowsKeys.Contains(r.Key));
        var systemRows = rows.Where(r => systemKeys.Contains(r.Key));
        var otherRows = rows.Where(r => !productKeys.Contains(r.Key) && !windowsKeys.Contains(r.Key) && !systemKeys.Contains(r.Key));

        var sb = new StringBuilder();
        sb.AppendLine("# WinSight Report");
        sb.AppendLine();
        sb.AppendLine("> Human-readable system and licensing snapshot.");
        sb.AppendLine();

        // AppendMarkdownSection skips any section with no rows, so a heading appears only when it
        // has content.
        AppendMarkdownSection(sb, "Product & Activation", productRows);
        AppendMarkdownSection(sb, "Windows", windowsRows);
        AppendMarkdownSection(sb, "Hardware & Network", systemRows);
        AppendMarkdownSection(sb, "Additional Details", otherRows);

        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("## Report Metadata");
        sb.AppendLine();
        foreach (var note in snapshot.Footnotes)
        {
            sb.AppendLine($"- **{note.Key}:** {MarkdownInline(note.Value)}");
        }

        if (snapshot.Metadata.SensitiveDataIncluded)
        {
            sb.AppendLine();
            sb.AppendLine("> ⚠ This export includes personal/device identifiers and unmasked product keys.");
        }

        return sb.ToString();
    }

    public static string ToCsv(ReportSnapshot snapshot)
    {
        var sb = new StringBuilder();
        // The blank line and the second header row split the output into two blocks that share the
        // two-column shape.
        sb.AppendLine("Key,Value");
        foreach (var row in snapshot.Rows)
        {
            // Every field is quoted and inner quotes are doubled, so He said "hi" becomes "He said
            // ""hi""".
            sb.AppendLine($"{CsvEscape(row.Key)},{CsvEscape(row.Value ?? "Unknown")}");
        }
        sb.AppendLine();
        sb.AppendLine("Meta,Value");
        foreach (var note in snapshot.Footnotes)
        {
            sb.AppendLine($"{CsvEscape(note.Key)},{CsvEscape(note.Value)}");
        }

        return sb.ToString();
    }

    public static string ToHtml(ReportSnapshot snapshot)
    {
        var rows = new StringBuilder();
        foreach (var row in snapshot.Rows)
        {
            // Keys and values are HTML-encoded, so any markup inside them shows as literal text.
            rows.AppendLine($"<tr><th>{E(row.Key)}</th><td>{E(row.Value ?? "Unknown")}</td></tr>");
        }

        var meta = new StringBuilder();
        foreach (var row in snapshot.Footnotes)
        {
            meta.AppendLine($"<div><strong>{E(row.Key)}:</strong> {E(row.Value)}</div>");
        }

        // The $$ raw string makes single braces in the CSS literal; only the {{rows}} and {{meta}}
        // holes interpolate, inserting the built fragments.
        return $$"""
<!doctype html>
<html>
<head>
<meta charset='utf-8'>
<title>WinSight Report</title>
<style>
body{font-family:Segoe UI,Arial,sans-serif;background:#dcefe3;color:#18221d;padding:24px;}
.card{max-width:980px;margin:auto;background:#fff;border:1px solid #c8d7ce;border-radius:18px;padding:18px;}
h1{margin-top:0;}
table{width:100%;border-collapse:collapse;}
th,td{padding:9px 10px;border-bottom:1px solid #e4eae6;text-align:left;vertical-align:top;}
th{width:280px;color:#267a4d;background:#ddf4e7;}
.footer{margin-top:16px;padding-top:12px;border-top:1px dashed #d1dad5;color:#66736c;font-size:12px;line-height:1.6;}
</style>
</head>
<body>
<div class='card'>
<h1>WinSight Report</h1>
<table>
{{rows}}
</table>
<div class='footer'>
{{meta}}
</div>
</div>
</body>
</html>
""";
    }

    private static void AppendMarkdownSection(StringBuilder sb, string title, IEnumerable<ReportRow> rows)
    {
        // The list is built once, so the deferred filter runs a single time for both the empty
        // check and the loop.
        var materialized = rows.ToList();
        if (materialized.Count == 0)
        {
            return;
        }

        sb.AppendLine($"## {title}");
        sb.AppendLine();
        foreach (var row in materialized)
        {
            var value = MarkdownInline(row.Value);
            if (MarkdownCodeValue(row.Key))
            {
                sb.AppendLine($"- **{row.Key}:** `{value}`");
            }
            else
            {
                sb.AppendLine($"- **{row.Key}:** {value}");
            }
        }
        sb.AppendLine();
    }

    private static string MarkdownInline(string? input)
    {
        // A blank or whitespace-only value becomes "Unknown". Replacing CR and LF with spaces
        // keeps each value on its list line, so "a\r\nb" becomes "a  b".
        var value = string.IsNullOrWhiteSpace(input) ? "Unknown" : input.Trim();
        return value
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("|", "\\|")
            .Replace("`", "\\`");
    }

    /// <summary>
    /// This is a case-insensitive substring test, so keys such as "Edition ID", "OEM Key (BIOS)"
    /// and "System Root" all get code formatting.
    /// </summary>
    private static bool MarkdownCodeValue(string key) =>
        key.Contains("Key", StringComparison.OrdinalIgnoreCase)
        || key.Contains("ID", StringComparison.OrdinalIgnoreCase)
        || key.Contains("IP", StringComparison.OrdinalIgnoreCase)
        || key.Contains("MAC", StringComparison.OrdinalIgnoreCase)
        || key.Contains("Version", StringComparison.OrdinalIgnoreCase)
        || key.Contains("Directory", StringComparison.OrdinalIgnoreCase)
        || key.Contains("Root", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null value is written as "Unknown", and the result is always wrapped in quotes.
    /// </summary>
    private static string CsvEscape(string value) =>
        "\"" + (value ?? "Unknown").Replace("\"", "\"\"") + "\"";

    private static string E(string value) => WebUtility.HtmlEncode(value ?? "Unknown");
}
