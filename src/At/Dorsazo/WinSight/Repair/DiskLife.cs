/*
 * Turns the JSON that two PowerShell disk queries print into display rows of disk name, used wear
 * and remaining life. ParsePrimary and ParseFallback share one parser that finds the JSON line,
 * accepts a single object or an array of objects, and hands each object to a row builder. Missing
 * or null properties read as empty text and become N/A or the generic name Disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace At.Dorsazo.WinSight.Repair;

public sealed record DiskLifeRow(string Disk, string Used, string Life);

/// <summary>Parses native storage output; the renderer owns PowerShell and admin elevation.</summary>
public static class DiskLife
{
    public const string NotAvailable = "N/A";

    /// <summary>
    /// Lists physical disks with friendly name, media type, health and the Wear reliability
    /// counter, leaving Wear empty when the counter query fails, and prints compressed JSON, or an
    /// empty array if the disk query itself fails.
    /// </summary>
    public const string PrimaryScript =
        "$ProgressPreference='SilentlyContinue'; try { $rows = @(foreach ($disk in @(Storage\\Get-PhysicalDisk -ErrorAction Stop)) { $counter = $null; try { $counter = $disk | Storage\\Get-StorageReliabilityCounter -ErrorAction Stop } catch { }; [pscustomobject]@{ FriendlyName = [string]$disk.FriendlyName; MediaType = [string]$disk.MediaType; HealthStatus = [string]$disk.HealthStatus; Wear = $counter.Wear } }); Microsoft.PowerShell.Utility\\ConvertTo-Json -InputObject $rows -Compress } catch { '[]' }";

    /// <summary>
    /// Reads model and status of each disk drive through CIM; it has no wear data, so its rows
    /// never show usage.
    /// </summary>
    public const string FallbackScript =
        "$ProgressPreference='SilentlyContinue'; try { $rows = @(CimCmdlets\\Get-CimInstance Win32_DiskDrive -ErrorAction Stop | Microsoft.PowerShell.Utility\\Select-Object Model,Status); Microsoft.PowerShell.Utility\\ConvertTo-Json -InputObject $rows -Compress } catch { '[]' }";

    public static string ToArguments(string script) =>
        "-NoProfile -NonInteractive -Command \"" + script + "\"";

    public static IReadOnlyList<DiskLifeRow> ParsePrimary(string? output) =>
        Parse(output, ParsePrimaryRow);

    public static IReadOnlyList<DiskLifeRow> ParseFallback(string? output) =>
        Parse(output, ParseFallbackRow);

    private static IReadOnlyList<DiskLifeRow> Parse(string? output, Func<JsonElement, DiskLifeRow> parseRow)
    {
        var rows = new List<DiskLifeRow>();
        // Output with no line shaped like JSON yields an empty list without parsing.
        var json = ExtractJson(output);
        if (json is null) return rows;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                rows.Add(parseRow(document.RootElement));
            else if (document.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var element in document.RootElement.EnumerateArray())
                    if (element.ValueKind == JsonValueKind.Object)
                        rows.Add(parseRow(element));
        }
        catch (JsonException error)
        {
            Services.DiagnosticsLog.Warning("Disk-health JSON could not be parsed: " + error.Message);
        }

        return rows;
    }

    /// <summary>
    /// Picks the last trimmed line that starts and ends with matching brackets or braces, so text
    /// printed before the JSON is skipped.
    /// </summary>
    private static string? ExtractJson(string? output) =>
        (output ?? string.Empty).Split('\n').Select(line => line.Trim())
            .LastOrDefault(line => line.StartsWith('[') && line.EndsWith(']')
                || line.StartsWith('{') && line.EndsWith('}'));

    private static DiskLifeRow ParsePrimaryRow(JsonElement element)
    {
        var model = Text(element, "FriendlyName");
        var health = Text(element, "HealthStatus");
        var used = NotAvailable;
        var life = string.IsNullOrWhiteSpace(health) ? NotAvailable : health;
        // Wear counts only for non-HDD media and values from 0 to 100: Wear 12.5 with health
        // Healthy gives Used 12.5% and Life 87.5% (Healthy); otherwise Used stays N/A and Life is
        // the health text.
        if (!Text(element, "MediaType").Equals("HDD", StringComparison.OrdinalIgnoreCase)
            && double.TryParse(Text(element, "Wear"), NumberStyles.Float, CultureInfo.InvariantCulture, out var wear)
            && wear is >= 0 and <= 100)
        {
            used = $"{wear:0.#}%";
            life = string.IsNullOrWhiteSpace(health)
                ? $"{100 - wear:0.#}%"
                : $"{100 - wear:0.#}% ({health})";
        }

        return new DiskLifeRow(string.IsNullOrWhiteSpace(model) ? "Disk" : model, used, life);
    }

    private static DiskLifeRow ParseFallbackRow(JsonElement element)
    {
        var model = Text(element, "Model");
        var status = Text(element, "Status").Trim();
        if (status.Length == 0)
            status = NotAvailable;
        else if (status.Equals("OK", StringComparison.OrdinalIgnoreCase))
            status = "OK (fallback)";
        return new DiskLifeRow(string.IsNullOrWhiteSpace(model) ? "Disk" : model, NotAvailable, status);
    }

    /// <summary>
    /// Non-string values use their raw JSON text, so a numeric Wear of 7 reads as 7 and still
    /// parses.
    /// </summary>
    private static string Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString()
            : string.Empty;
}
