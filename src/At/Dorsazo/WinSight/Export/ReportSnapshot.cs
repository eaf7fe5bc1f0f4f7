/*
 * Builds one report snapshot from collected machine info and derives its display rows from it.
 * ReportSnapshotBuilder.Build resolves the system drive, swaps sensitive fields for redacted or
 * masked values when sensitive data is excluded, and puts "Unknown" or "Unavailable" in place of
 * missing data. It then groups the values into product, Windows, system and metadata sections.
 * ReportSnapshot recomputes Rows, Footnotes and ActivationLine from those sections on every
 * access. New snapshots carry CurrentSchemaVersion, and SystemDrive falls back to
 * LegacySystemDrive when it is not set.
 */
using System.Text.Json.Serialization;


namespace At.Dorsazo.WinSight.Export;


// Canonical, format-neutral report model. Exports (clipboard text, later TXT/JSON)
// all derive from one instance so a value can never differ between formats.
public sealed record SystemReportSection(
    string CPU,
    string TotalRAM,
    string Uptime,
    string PrimaryGPU,
    string GPUDriver,
    IReadOnlyList<Models.DiskInfo> Disks,
    IReadOnlyList<GpuReportEntry> GPUs,
    string Motherboard,
    BatteryReportSection Battery,
    string IP,
    string MAC,
    string LastWindowsUpdate,
    string Storage,
    string DiskSpaceC)
{
    // Always "C:" for legacy snapshots (schema v1), which carry no drive identity.
    public string SystemDrive { get; init; } = ReportSnapshot.LegacySystemDrive;
}


/// <summary>
/// Holds the four built sections. Its computed members are excluded from JSON, so only the sections
/// and SchemaVersion are serialized.
/// </summary>
public sealed record ReportSnapshot(
    ProductReportSection Product,
    WindowsReportSection Windows,
    SystemReportSection System,
    ReportMetadata Metadata)
{
    /// <summary>
    /// Stamped onto each new snapshot through the SchemaVersion initializer.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    // Drive a schema-v1 snapshot can only have described.
    public const string LegacySystemDrive = "C:";

    // Stable-but-versioned identity for the system-disk display row. The letter
    // is appended at the call sites below; an un-stamped snapshot (schema v1)
    // falls back to LegacySystemDrive and yields the byte-identical "Disk Space (C:)".
    public const string SystemDiskKeyPrefix = "Disk Space (";

    /// <summary>
    /// Holds CurrentSchemaVersion unless an initializer or the deserializer supplies another value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Builds a new list in a fixed display order on each access. The system-disk label follows
    /// SystemDrive, so a drive of "D:" gives "Disk Space (D:)", but the value always comes from
    /// DiskSpaceC.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReportRow> Rows => new List<ReportRow>
    {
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
        new(SystemDiskKeyPrefix + System.SystemDrive + ")", System.DiskSpaceC),
        new("Graphics", System.PrimaryGPU),
        new("Motherboard", System.Motherboard),
        new("Battery", BatteryFormatter.Format(System.Battery.Percent, System.Battery.State, includeState: true)),
        new("IP Address", System.IP),
        new("MAC Address", System.MAC),
        new("Last Windows Update", System.LastWindowsUpdate),
    };

    /// <summary>
    /// Metadata rows shown after the main rows. The SensitiveDataIncluded flag is rendered as "Yes"
    /// or "No".
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReportRow> Footnotes => new List<ReportRow>
    {
        new("Generated", Metadata.Generated),
        new("Mode", Metadata.Mode),
        new("App Version", Metadata.AppVersion),
        new("Sensitive Data Included", Metadata.SensitiveDataIncluded ? "Yes" : "No"),
        new("Privacy Mode", Metadata.PrivacyMode),
    };

    /// <summary>
    /// Combines the activation status, its description and the installed key suffix into one line.
    /// The "Activation" row in Rows reads this property.
    /// </summary>
    [JsonIgnore]
    public string ActivationLine =>
        MachineSummaryFormatter.Activation(Product.Activation, Product.ActivationDescription, Product.InstalledKeySuffix);
}


/// <summary>
/// Turns live machine info into a ReportSnapshot whose fields are already redacted or filled with
/// placeholders as needed.
/// </summary>
public static class ReportSnapshotBuilder
{
    /// <summary>
    /// A null info is accepted and produces a complete snapshot filled with placeholders. A null
    /// systemDrive means the current system drive is used.
    /// </summary>
    public static ReportSnapshot Build(Models.MachineInfo? info, bool advancedMode, bool includeSensitive, string appVersion, string? systemDrive = null)
    {
        // This resolved drive is used for both the disk-space value and SystemDrive, so the row
        // label and its value describe the same drive.
        var drive = systemDrive is null ? Services.SystemDrive.Current : Services.SystemDrive.Resolve(systemDrive);

        // With includeSensitive false every value below resolves to its redacted
        // counterpart - unconditional sharing/privacy must outrank any caller,
        // not just the UI's "current copy always redacted" choice.
        var product = new ProductReportSection(
            info?.ProductName ?? "Unknown",
            includeSensitive ? (info?.ProductId ?? "Unknown") : "[redacted by WinSight]",
            includeSensitive ? (info?.ProductKey ?? "Unavailable") : (info?.ProductKeyMasked ?? "Unavailable"),
            includeSensitive ? (info?.OemKey ?? "Unavailable") : (info?.OemKeyMasked ?? "Unavailable"),
            info?.InstalledKeySuffix ?? string.Empty,
            info?.OsBuild ?? "Unknown",
            info?.Activation ?? "Unknown",
            info?.ActivationDescription ?? "Unknown");

        // The user name, computer name and device GUID are fully replaced when sensitive data is
        // excluded. The other Windows fields are kept as they are.
        var windows = new WindowsReportSection(
            includeSensitive ? (info?.UserName ?? "Unknown") : "[redacted by WinSight]",
            includeSensitive ? (info?.ComputerName ?? "Unknown") : "[redacted by WinSight]",
            info?.EditionId ?? "Unknown",
            ReportDates.DateAndTime(info?.InstallDate),
            info?.LicenseChannel ?? "Unknown",
            info?.ProductKeyChannel ?? "Unknown",
            info?.WindowsDir ?? "Unknown",
            info?.SystemRoot ?? "Unknown",
            info?.OsArch ?? "Unknown",
            includeSensitive ? (info?.DeviceGuid ?? "Unknown") : "[redacted by WinSight]",
            info?.DisplayVersion ?? "Unknown");

        // The disk list is copied into a new list, so later changes to info's collection do not
        // show up in the snapshot.
        var disks = info?.Disks?.ToList() ?? new List<Models.DiskInfo>();
        // Each adapter keeps its own driver, and its driver date is formatted the same way as the
        // other report dates.
        var gpus = info?.Gpus?.Select(gpu => new GpuReportEntry(
            gpu.Name,
            gpu.VramMB,
            gpu.Driver,
            ReportDates.Date(gpu.DriverDate))).ToList() ?? new List<GpuReportEntry>();

        // GPUDriver stays the primary GPU's driver for display parity with the
        // legacy live copy, which never changed; only GPUs (the full list) carries
        // every adapter's own driver.
        var system = new SystemReportSection(
            MachineSummaryFormatter.Cpu(info),
            MachineSummaryFormatter.Ram(info),
            info?.Uptime ?? "Unknown",
            info?.PrimaryGpu ?? "Unknown",
            ReportDates.Driver(
                info?.GpuDriverVersion ?? "Unknown",
                ReportDates.Date(info?.GpuDriverDate)),
            disks,
            gpus,
            info?.Motherboard ?? "Unknown",
            new BatteryReportSection(info?.BatteryPercentage ?? "Unknown", info?.BatteryState ?? "Unknown"),
            includeSensitive ? (info?.IpAddress ?? "Unknown") : "[redacted by WinSight]",
            includeSensitive ? (info?.MacAddress ?? "Unavailable") : "[redacted by WinSight]",
            ReportDates.Date(info?.LastWindowsUpdate),
            info?.StorageLine ?? "Unknown",
            MachineSummaryFormatter.SystemDisk(info, drive))
        {
            // Replaces the LegacySystemDrive default with the drive that was actually resolved.
            SystemDrive = drive,
        };

        // The Generated stamp uses local time. The privacy text always matches the
        // includeSensitive flag.
        var metadata = new ReportMetadata(
            ReportDates.DateAndTime(DateTime.Now),
            advancedMode ? "Advanced" : "Basic",
            appVersion,
            includeSensitive,
            includeSensitive
                ? "Full identifiers included"
                : "Redacted for sharing");

        return new ReportSnapshot(product, windows, system, metadata);
    }
}


/// <summary>
/// Pairs a report key with its earlier and current text values.
/// </summary>
public sealed record ReportDifference(string Key, string Previous, string Current);
