/*
 * Finds which report fields changed between two snapshots and renders them as Markdown. Compare
 * matches rows by key regardless of case and puts a "[not present]" marker in for a key missing on
 * one side. It keeps only pairs whose values differ, and ToMarkdown builds a summary and table
 * from that list.
 */
namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Compares two redacted report snapshots and returns field-level differences.
/// </summary>
public static class ReportSnapshotComparer
{
    public static IReadOnlyList<ReportDifference> Compare(ReportSnapshot previous, ReportSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // Keys that differ only in case collide here, so a snapshot holding both makes
        // ToDictionary throw rather than pick one.
        var before = previous.Rows.ToDictionary(row => row.Key, row => row.Value, StringComparer.OrdinalIgnoreCase);
        var after = current.Rows.ToDictionary(row => row.Key, row => row.Value, StringComparer.OrdinalIgnoreCase);

        // Union keeps the first spelling it sees; for example, previous OS=10 and current os=11
        // give one difference keyed OS, from 10 to 11.
        return before.Keys
            .Union(after.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key)
            .Select(key => new ReportDifference(
                key,
                before.GetValueOrDefault(key, "[not present]"),
                after.GetValueOrDefault(key, "[not present]")))
            .Where(change => !string.Equals(change.Previous, change.Current, StringComparison.Ordinal))
            .ToList();
    }

    public static string ToMarkdown(ReportSnapshot previous, ReportSnapshot current)
    {
        // Compare runs first, so a null snapshot throws before any metadata is read.
        var differences = Compare(previous, current);
        var markdown = new System.Text.StringBuilder();
        markdown.AppendLine("# WinSight snapshot comparison");
        markdown.AppendLine();
        markdown.AppendLine($"- Previous: {previous.Metadata.Generated}");
        markdown.AppendLine($"- Current: {current.Metadata.Generated}");
        markdown.AppendLine($"- Changed fields: {differences.Count}");
        markdown.AppendLine();

        if (differences.Count == 0)
        {
            markdown.AppendLine("No changes were found in the report fields.");
            return markdown.ToString();
        }

        markdown.AppendLine("| Field | Previous | Current |");
        markdown.AppendLine("| --- | --- | --- |");
        foreach (var difference in differences)
        {
            markdown.AppendLine($"| {Escape(difference.Key)} | {Escape(difference.Previous)} | {Escape(difference.Current)} |");
        }

        return markdown.ToString();
    }

    /// <summary>
    /// Line breaks become spaces and pipes are escaped, so each difference stays one table row with
    /// exactly three cells.
    /// </summary>
    private static string Escape(string value) => (value ?? "Unknown").Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|");
}
