/*
 * Builds short display strings for CPU, RAM, disk and activation details from MachineInfo, and
 * returns "Unknown" when the input is missing; IsUnavailable lets callers recognise such
 * placeholders.
 */
using System.Linq;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Export;

public static class MachineSummaryFormatter
{
    private static readonly string[] UnknownMarkers =
    {
        "Unavailable",
        "Unknown",
        "Not available",
        "N/A",
    };

    /// <summary>
    /// true for the unknown/unavailable/n/a markers and for blank input.
    /// </summary>
    public static bool IsUnavailable(string? value)
    {
        // Null trims to null and counts as unavailable; trimming first lets " n/a " match its
        // marker.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) || UnknownMarkers.Contains(trimmed, StringComparer.OrdinalIgnoreCase);
    }

    public static string Cpu(MachineInfo? info)
    {
        if (info is null)
            return "Unknown";
        // MHz is appended only when a name is present, e.g. "X" and 3600 give "X - 3600 MHz"; a
        // null name gives "Unknown" even when MHz is known.
        if (info.CpuMaxMhz is { } mhz && !string.IsNullOrWhiteSpace(info.CpuName))
            return $"{info.CpuName} - {mhz} MHz";
        return info.CpuName ?? "Unknown";
    }

    public static string Ram(MachineInfo? info)
    {
        if (info?.TotalRamRoundedGiB is { } rounded)
            return $"{rounded} GB";
        // Used only when no rounded value exists, with one decimal, e.g. 15.73 gives "15.7 GB".
        if (info?.TotalRamGiB is { } gib)
            return $"{gib:0.0} GB";
        return "Unknown";
    }

    public static string Disk(DiskInfo disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        // "0.##" drops trailing zeros, e.g. 512 gives "512" and 237.456 gives "237.46".
        return $"{disk.TotalGB:0.##} GB Total, {disk.FreeGB:0.##} GB Free";
    }

    public static DiskInfo? FindSystemDisk(MachineInfo? info, string? systemDrive)
    {
        var disks = info?.Disks;
        // Returns the first disk whose Id equals the drive, ignoring case; a null info or Disks
        // gives null.
        return disks?.FirstOrDefault(d =>
            string.Equals(d.Id, systemDrive, StringComparison.OrdinalIgnoreCase));
    }

    public static string SystemDisk(MachineInfo? info, string? systemDrive)
    {
        var drive = FindSystemDisk(info, systemDrive);
        return drive is null ? "Unknown" : Disk(drive);
    }

    public static string WithDescription(string activation, string? description)
    {
        // This check is exact and case-sensitive, unlike IsUnavailable, e.g. "Licensed" with
        // "Retail" gives "Licensed (Retail)".
        if (string.IsNullOrWhiteSpace(description) || description == "Unknown")
            return activation;
        return activation + " (" + description + ")";
    }

    public static string Activation(string? activation, string? description, string? keySuffix)
    {
        // The suffix goes after any description, e.g. "Licensed - Installed key suffix: X1".
        var suffix = string.IsNullOrWhiteSpace(keySuffix)
            ? string.Empty
            : " - Installed key suffix: " + keySuffix;
        return WithDescription(activation ?? "Unknown", description) + suffix;
    }
}
