/*
 * Turns an optional MachineInfo into a shareable report snapshot. ReportSnapshotBuilder.Build
 * copies each value into product, Windows, system and metadata sections, putting placeholders in
 * for missing data and redaction text or masked keys in for identifiers unless sensitive output is
 * requested. ReportSnapshot then flattens those sections into labelled rows and footnotes for
 * display, while its JsonIgnore markers keep serialization to the four sections alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using WinSightCs.Models;
using At.Dorsazo.WinSight.Export;

namespace WinSightCs.Export;

/// <summary>
/// Uptime, GPUDriver, Disks, GPUs and Storage are carried here for serialization but are not read
/// by ReportSnapshot.Rows.
/// </summary>
public sealed record SystemReportSection(
    string CPU,
    string TotalRAM,
    string Uptime,
    string PrimaryGPU,
    string GPUDriver,
    IReadOnlyList<DiskInfo> Disks,
    IReadOnlyList<GpuInfo> GPUs,
    string Motherboard,
    BatteryReportSection Battery,
    string IP,
    string MAC,
    string LastWindowsUpdate,
    string Storage,
    string DiskSpaceC);

/// <summary>
/// Rows, Footnotes and ActivationLine are recomputed on every read from the immutable sections.
/// </summary>
public sealed record ReportSnapshot(
    ProductReportSection Product,
    WindowsReportSection Windows,
    SystemReportSection System,
    ReportMetadata Metadata)
{
    /// <summary>
    /// The row order here is the display order; ProductKeyChannel, DeviceGuid and DisplayVersion
    /// are not listed.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReportRow> Rows =>
    [
        new("Product Name", Product.ProductName),
        new("Product ID", Product.ProductID),
        new("Installed Key (may be generic)", Product.InstalledKey),
        new("OEM Key (BIOS)", Product.OEMKey),
        new("Build Version", Product.BuildVersion),
        new("Activation", ActivationLine),
        new("Current User", Windows.CurrentUser),
        new("Computer Name", Windows.ComputerName),
        new("Edition ID", Windows.EditionID),
        new("Install Date", Windows.InstallDate),
        new("License Channel", Windows.LicenseChannel),
        new("Windows Directory", Windows.WindowsDirectory),
        new("System Root", Windows.SystemRoot),
        new("OS Architecture", Windows.OSArchitecture),
        new("CPU", System.CPU),
        new("Total RAM", System.TotalRAM),
        new("Disk Space (C:)", System.DiskSpaceC),
        new("Graphics", System.PrimaryGPU),
        new("Motherboard", System.Motherboard),
        new("Battery", BatteryFormatter.Format(System.Battery.Percent, System.Battery.State)),
        new("IP Address", System.IP),
        new("MAC Address", System.MAC),
        new("Last Windows Update", System.LastWindowsUpdate)
    ];

    /// <summary>
    /// The boolean SensitiveDataIncluded is shown as "Yes" or "No" rather than its raw value.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReportRow> Footnotes =>
    [
        new("Generated", Metadata.Generated),
        new("Mode", Metadata.Mode),
        new("App Version", Metadata.AppVersion),
        new("Sensitive Data Included", Metadata.SensitiveDataIncluded ? "Yes" : "No"),
        new("Privacy Mode", Metadata.PrivacyMode)
    ];

    /// <summary>
    /// For example, Activation "Licensed", description "Retail" and suffix "ABCDE" give "Licensed
    /// (Retail) - Installed key suffix: ABCDE".
    /// </summary>
    [JsonIgnore]
    public string ActivationLine
    {
        get
        {
            // The builder turns a missing description into the literal "Unknown", so that
            // placeholder is treated like a blank and left out.
            var descriptionSuffix = string.IsNullOrWhiteSpace(Product.ActivationDescription) ||
                                    Product.ActivationDescription == "Unknown"
                ? string.Empty
                : $" ({Product.ActivationDescription})";
            // The builder supplies an empty string when no suffix exists, which drops this part
            // entirely.
            var keySuffix = string.IsNullOrWhiteSpace(Product.InstalledKeySuffix)
                ? string.Empty
                : $" - Installed key suffix: {Product.InstalledKeySuffix}";
            return $"{Product.Activation}{descriptionSuffix}{keySuffix}";
        }
    }
}

public static class ReportSnapshotBuilder
{
    /// <summary>
    /// A null info is accepted and gives a complete snapshot filled with "Unknown" or
    /// "Unavailable"; includeSensitive decides between raw identifiers and redacted or masked ones.
    /// </summary>
    public static ReportSnapshot Build(MachineInfo? info, bool advancedMode, bool includeSensitive, string appVersion)
    {
        var product = new ProductReportSection(
            ProductName: info?.ProductName ?? "Unknown",
            ProductID: includeSensitive ? info?.ProductId ?? "Unknown" : "[redacted by WinSight]",
            InstalledKey: includeSensitive ? info?.ProductKey ?? "Unavailable" : info?.ProductKeyMasked ?? "Unavailable",
            OEMKey: includeSensitive ? info?.OemKey ?? "Unavailable" : info?.OemKeyMasked ?? "Unavailable",
            InstalledKeySuffix: info?.InstalledKeySuffix ?? string.Empty,
            BuildVersion: info?.OsBuild ?? "Unknown",
            Activation: info?.Activation ?? "Unknown",
            ActivationDescription: info?.ActivationDescription ?? "Unknown");

        var windows = new WindowsReportSection(
            CurrentUser: includeSensitive ? info?.UserName ?? "Unknown" : "[redacted by WinSight]",
            ComputerName: includeSensitive ? info?.ComputerName ?? "Unknown" : "[redacted by WinSight]",
            EditionID: info?.EditionId ?? "Unknown",
            InstallDate: info?.InstallDate ?? "Unknown",
            LicenseChannel: info?.LicenseChannel ?? "Unknown",
            ProductKeyChannel: info?.ProductKeyChannel ?? "Unknown",
            WindowsDirectory: info?.WindowsDir ?? "Unknown",
            SystemRoot: info?.SystemRoot ?? "Unknown",
            OSArchitecture: info?.OsArch ?? "Unknown",
            DeviceGuid: includeSensitive ? info?.DeviceGuid ?? "Unknown" : "[redacted by WinSight]",
            DisplayVersion: info?.DisplayVersion ?? "Unknown");

        var systemSection = new SystemReportSection(
            CPU: CpuSummary(info),
            TotalRAM: RamSummary(info),
            Uptime: info?.Uptime ?? "Unknown",
            PrimaryGPU: info?.PrimaryGpu ?? "Unknown",
            GPUDriver: $"{info?.GpuDriverVersion ?? "Unknown"} ({info?.GpuDriverDate ?? "Unknown"})",
            Disks: info?.Disks?.ToList() ?? [],
            GPUs: info?.Gpus?.ToList() ?? [],
            Motherboard: info?.Motherboard ?? "Unknown",
            Battery: new BatteryReportSection($"{info?.BatteryPercentage ?? "Unknown"}", info?.BatteryState ?? "Unknown"),
            IP: includeSensitive ? info?.IpAddress ?? "Unknown" : "[redacted by WinSight]",
            MAC: includeSensitive ? info?.MacAddress ?? "Unavailable" : "[redacted by WinSight]",
            LastWindowsUpdate: info?.LastWindowsUpdate ?? "Unknown",
            Storage: info?.StorageLine ?? "Unknown",
            DiskSpaceC: DiskCSummary(info));

        var metadata = new ReportMetadata(
            Generated: System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Mode: advancedMode ? "Advanced" : "Basic",
            AppVersion: appVersion,
            SensitiveDataIncluded: includeSensitive,
            PrivacyMode: includeSensitive ? "Full identifiers included" : "Redacted for sharing");

        return new ReportSnapshot(product, windows, systemSection, metadata);
    }

    private static string CpuSummary(MachineInfo? info)
    {
        // Speed is appended only when both a speed and a non-blank name exist, e.g. "Some CPU -
        // 3600 MHz"; otherwise the name alone or "Unknown".
        if (info?.CpuMaxMhz is { } mhz && !string.IsNullOrWhiteSpace(info.CpuName))
        {
            return $"{info.CpuName} - {mhz} MHz";
        }
        return info?.CpuName ?? "Unknown";
    }

    private static string RamSummary(MachineInfo? info)
    {
        // The rounded figure wins; otherwise the exact GiB value is shown with one decimal, e.g.
        // 15.87 becomes "15.9 GB".
        if (info?.TotalRamRoundedGiB is { } rounded)
        {
            return $"{rounded} GB";
        }
        if (info?.TotalRamGiB is { } gib)
        {
            return $"{gib:0.0} GB";
        }
        return "Unknown";
    }

    private static string DiskCSummary(MachineInfo? info)
    {
        // Prefers the disk whose Id is "C:" in any case, falls back to the first disk, and reports
        // "Unknown" when the list is null or empty.
        var disk = info?.Disks?.FirstOrDefault(d => string.Equals(d.Id, "C:", System.StringComparison.OrdinalIgnoreCase))
            ?? info?.Disks?.FirstOrDefault();
        if (disk is null)
        {
            return "Unknown";
        }
        return $"{FormatDouble(disk.TotalGB, 2)} GB Total, {FormatDouble(disk.FreeGB, 2)} GB Free";
    }

    private static string FormatDouble(double value, int decimals = 2)
    {
        // Two decimals give the pattern "0.##", so 512.5 prints as "512.5" and 512.0 as "512",
        // using the current culture's decimal separator.
        var format = decimals == 0 ? "0" : "0." + new string('#', decimals);
        return value.ToString(format);
    }
}

/// <summary>
/// Holds one key with its earlier and later values as strings.
/// </summary>
public sealed record ReportDifference(
    string Key,
    string Previous,
    string Current);
