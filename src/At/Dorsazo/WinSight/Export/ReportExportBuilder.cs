/*
 * Turns a report snapshot into text exports: indented JSON, plain text, Markdown, CSV and a
 * self-contained HTML page. Every format except JSON writes the snapshot rows first and the
 * footnotes after them. Markdown also sorts rows into fixed sections by key and adds a warning
 * when the metadata flags sensitive data. Private helpers escape values for each format, and a
 * null value becomes Unknown in the Markdown, CSV and HTML output.
 */
using System.Net;
using System.Text;

namespace At.Dorsazo.WinSight.Export;

public static class ReportExportBuilder
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string ToJson(ReportSnapshot snapshot) =>
        System.Text.Json.JsonSerializer.Serialize(snapshot, JsonOptions);

    public static string ToPlainText(ReportSnapshot snapshot)
    {
        var builder = new StringBuilder();
        builder.AppendLine("WinSight Report");
        builder.AppendLine("========================");
        foreach (var row in snapshot.Rows)
            builder.AppendLine($"{row.Key}: {row.Value}");

        builder.AppendLine();
        builder.AppendLine("---");
        foreach (var meta in snapshot.Footnotes)
            builder.AppendLine($"{meta.Key}: {meta.Value}");

        return builder.ToString();
    }

    public static string ToMarkdown(ReportSnapshot snapshot)
    {
        // Keys are matched whole and case-insensitively. The three sets share no key, so each row
        // lands in exactly one section, and unmatched rows go to Additional Details.
        var productKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Product Name",
            "Product ID",
            "Installed Key (may be generic)",
            "OEM Key (BIOS)",
            "Build Version",
            "Activation"
        };

        var windowsKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Current User",
            "Computer Name",
            "Edition ID",
            "Install Date",
            "License Channel",
            "Windows Directory",
            "System Root",
            "OS Architecture"
        };

        var systemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CPU",
            "Total RAM",
            "Graphics",
            "Motherboard",
            "Battery",
            "IP Address",
            "MAC Address",
            "Last Windows Update"
        };

        // Disk rows carry a variable suffix, so any key that begins with Disk Space (, such as
        // Disk Space (C:), counts as hardware.
        bool IsSystemKey(string key) =>
            systemKeys.Contains(key) || key.StartsWith("Disk Space (", StringComparison.OrdinalIgnoreCase);

        // These queries are deferred and run only when AppendMarkdownSection lists them, so each
        // section keeps the snapshot's row order.
        var productRows = snapshot.Rows.Where(r => productKeys.Contains(r.Key));
        var windowsRows = snapshot.Rows.Where(r => windowsKeys.Contains(r.Key));
        var systemRows = snapshot.Rows.Where(r => IsSystemKey(r.Key));

        var otherRows = snapshot.Rows.Where(r =>
            !productKeys.Contains(r.Key) &&
            !windowsKeys.Contains(r.Key) &&
            !IsSystemKey(r.Key));

        var sb = new StringBuilder();
        sb.AppendLine("# WinSight Report");
        sb.AppendLine();
        sb.AppendLine("> Human-readable system and licensing snapshot.");
        sb.AppendLine();

        AppendMarkdownSection(sb, "Product & Activation", productRows);
        AppendMarkdownSection(sb, "Windows", windowsRows);
        AppendMarkdownSection(sb, "Hardware & Network", systemRows);
        AppendMarkdownSection(sb, "Additional Details", otherRows);

        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("## Report Metadata");
        sb.AppendLine();

        foreach (var meta in snapshot.Footnotes)
            sb.AppendLine($"- **{meta.Key}:** {MarkdownInline(meta.Value)}");

        if (snapshot.Metadata.SensitiveDataIncluded)
        {
            sb.AppendLine();
            sb.AppendLine("> ⚠ This export includes personal/device identifiers and unmasked product keys.");
        }

        return sb.ToString();
    }

    private static void AppendMarkdownSection(
        StringBuilder sb,
        string title,
        IEnumerable<ReportRow> rows)
    {
        // The rows are listed once so that the count check and the loop share a single pass. An
        // empty section is skipped entirely, including its heading.
        var rowList = rows.ToList();
        if (rowList.Count == 0)
            return;

        sb.AppendLine($"## {title}");
        sb.AppendLine();

        foreach (var row in rowList)
        {
            var value = MarkdownCodeValue(row.Key)
                ? MarkdownCodeSpan(row.Value)
                : MarkdownInline(row.Value);

            sb.AppendLine($"- **{row.Key}:** {value}");
        }

        sb.AppendLine();
    }

    private static string MarkdownInline(string input)
    {
        var singleLine = SingleLine(input);

        // Backslashes must be doubled first. Escaping them after the pipe and backtick would also
        // double the backslashes those steps add, so a|b would become a\\|b instead of a\|b.
        return singleLine
            .Replace("\\", "\\\\")
            .Replace("|", "\\|")
            .Replace("`", "\\`");
    }

    private static string MarkdownCodeSpan(string input)
    {
        var value = SingleLine(input);

        // A code span closes at the first backtick run as long as its fence, so the fence is made
        // one longer than the longest run inside. For a``b the longest run is 2, giving
        // ```a``b```.
        var longestBacktickRun = 0;
        var currentRun = 0;

        foreach (var ch in value)
        {
            currentRun = ch == '`' ? currentRun + 1 : 0;
            longestBacktickRun = Math.Max(longestBacktickRun, currentRun);
        }

        var fence = new string('`', longestBacktickRun + 1);
        // Markdown strips one space from each end of a code span when both ends have one. Padding
        // both sides therefore lets a value such as `x become `` `x `` without merging into the
        // fence.
        var padding = value.StartsWith('`') || value.EndsWith('`') ? " " : string.Empty;

        return $"{fence}{padding}{value}{padding}{fence}";
    }

    private static string SingleLine(string input)
    {
        // Null or whitespace input becomes Unknown. CR and LF each turn into a space, so a CRLF
        // pair leaves two spaces, and every entry stays on its own bullet line.
        var value = string.IsNullOrWhiteSpace(input) ? "Unknown" : input.Trim();
        return value
            .Replace("\r", " ")
            .Replace("\n", " ");
    }

    /// <summary>
    /// This is a case-insensitive substring match. Edition ID, Build Version and System Root
    /// qualify, as does any key that merely contains those letters, while Computer Name does not.
    /// </summary>
    private static bool MarkdownCodeValue(string key) =>
        key.Contains("Key", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("ID", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("IP", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("MAC", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("Version", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("Directory", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("Root", StringComparison.OrdinalIgnoreCase);

    public static string ToCsv(ReportSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Key,Value");
        foreach (var row in snapshot.Rows)
            sb.AppendLine($"{CsvEscape(row.Key)},{CsvEscape(row.Value ?? "Unknown")}");

        sb.AppendLine();
        sb.AppendLine("Meta,Value");
        foreach (var meta in snapshot.Footnotes)
            sb.AppendLine($"{CsvEscape(meta.Key)},{CsvEscape(meta.Value)}");

        return sb.ToString();
    }

    public static string ToHtml(ReportSnapshot snapshot)
    {
        var rows = new StringBuilder();
        foreach (var row in snapshot.Rows)
        {
            rows.AppendLine($"<tr><th>{E(row.Key)}</th><td>{E(row.Value ?? "Unknown")}</td></tr>");
        }

        var footnotes = new StringBuilder();
        foreach (var meta in snapshot.Footnotes)
        {
            footnotes.AppendLine($"<div><strong>{E(meta.Key)}:</strong> {E(meta.Value)}</div>");
        }

        // The $$ raw string keeps single braces in the CSS literal, so only the doubled-brace
        // holes insert the prebuilt, encoded row and footnote markup.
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
{{footnotes}}
</div>
</div>
</body>
</html>
""";
    }

    private static string CsvEscape(string value)
    {
        var normalized = value ?? "Unknown";
        var trimmed = normalized.TrimStart();

        // If the first non-space character is +, -, = or @, or the value starts with a tab or CR,
        // a leading apostrophe is added so spreadsheets read it as text; -5 becomes '-5 and =A1
        // becomes '=A1.
        if (trimmed.Length > 0 && trimmed[0] is '+' or '-' or '=' or '@' ||
            normalized.StartsWith('\t') ||
            normalized.StartsWith('\r'))
        {
            normalized = "'" + normalized;
        }

        // Every field is quoted and its inner quotes are doubled, so commas and line breaks stay
        // inside the field; say "hi" becomes "say ""hi""".
        return "\"" + normalized.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Null becomes Unknown before encoding, so every key and value reaches the page as escaped
    /// text.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value ?? "Unknown");
}
