using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using At.Dorsazo.WinSight.Export;
using At.Dorsazo.WinSight.Models;
using Microsoft.Win32;

namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// Collects the machine facts behind the Home, Windows and System pages, the health check and the
/// reports. CollectBasics reads the quick registry facts. Each Load method fills only the fields
/// its stage merges (SystemInfoStage) and throws when its main source cannot be read, which marks
/// the stage failed. A secondary read that fails leaves its fields as they were.
/// </summary>
public sealed class SystemInfoService
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string StorageScope = @"root\Microsoft\Windows\Storage";
    /// <summary>The Windows application id in SoftwareLicensingProduct; Office uses another.</summary>
    private const string WindowsApplicationId = "55c92734-d682-4d71-983e-d6ec3f16059f";
    private const double BytesPerGiB = 1024d * 1024d * 1024d;

    /// <summary>Licensing and hotfix queries often take longer than the helper's 8 seconds.</summary>
    private static readonly TimeSpan SlowQueryTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The same servicing flags the "Pending Reboot" repair check tests.</summary>
    private static readonly string[] PendingRebootKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
    ];

    /// <summary>
    /// UserName, ComputerName and OsArch keep the values MachineInfo takes from Environment.
    /// </summary>
    public MachineInfo CollectBasics()
    {
        // The 64-bit view, so a 32-bit process still sees DigitalProductId and the real values.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(CurrentVersionKey)
            ?? throw new InvalidOperationException("The Windows version registry key is missing.");
        using var cryptography = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var build = Clean(key.GetValue("CurrentBuild")) ?? Clean(key.GetValue("CurrentBuildNumber"));

        return new MachineInfo
        {
            ProductName = WindowsProductName(Clean(key.GetValue("ProductName")) ?? "Unknown", build),
            ProductId = Clean(key.GetValue("ProductId")) ?? "Unknown",
            // GetValue returns a fresh array, so Decode may overwrite it.
            ProductKey = key.GetValue("DigitalProductId") is byte[] { Length: >= 67 } digitalId
                ? ProductKeyDecoder.Decode(digitalId)
                : "Unavailable",
            BuildLab = Clean(key.GetValue("BuildLab")) ?? "Unknown",
            EditionId = Clean(key.GetValue("EditionID")) ?? "Unknown",
            // A DWORD of Unix seconds; the cast reads it unsigned.
            InstallDate = key.GetValue("InstallDate") is int seconds
                ? DateTimeOffset.FromUnixTimeSeconds((uint)seconds).LocalDateTime
                : null,
            WindowsDir = Clean(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "Unknown",
            SystemRoot = Clean(key.GetValue("SystemRoot")) ?? "Unknown",
            // ReleaseId is the name before 20H2 ("2004").
            DisplayVersion = Clean(key.GetValue("DisplayVersion")) ?? Clean(key.GetValue("ReleaseId")) ?? "Unknown",
            OsBuild = build is null ? "Unknown" : key.GetValue("UBR") is int ubr ? $"{build}.{ubr}" : build,
            DeviceGuid = Clean(cryptography?.GetValue("MachineGuid")) ?? "Unknown",
        };
    }

    public void LoadLicensing(MachineInfo info)
    {
        var products = Query(
            "SELECT Description, LicenseStatus, PartialProductKey, ProductKeyChannel FROM SoftwareLicensingProduct " +
            $"WHERE ApplicationID='{WindowsApplicationId}' AND PartialProductKey IS NOT NULL",
            item => (Description: Clean(item["Description"]), Status: AdvancedDiagnosticsService.ReadInt(item["LicenseStatus"]),
                Suffix: Clean(item["PartialProductKey"]), Channel: Clean(item["ProductKeyChannel"])),
            timeout: SlowQueryTimeout);
        // An activated product wins over another one that only holds a key. With none, the
        // default tuple gives the "Unknown"/"Not available" values.
        var product = products.OrderByDescending(candidate => candidate.Status == 1).FirstOrDefault();
        info.Activation = ActivationText(product.Status);
        info.ActivationDescription = product.Description ?? "Unknown";
        info.LicenseChannel = LicenseChannel(product.Description);
        info.ProductKeyChannel = product.Channel ?? "Not available";
        info.InstalledKeySuffix = product.Suffix ?? "";

        // The key stored in the firmware (OA3); blank on machines without one.
        info.OemKey = Query("SELECT OA3xOriginalProductKey FROM SoftwareLicensingService",
            item => Clean(item["OA3xOriginalProductKey"]), timeout: SlowQueryTimeout).FirstOrDefault() ?? "Unavailable";
    }

    public void LoadHardware(MachineInfo info)
    {
        // The disks feed the storage check, so a failure here fails the stage.
        info.Disks = ReadFixedDisks("DriveType=3");
        info.Uptime = FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount64));

        Secondary("Processor", () =>
        {
            var cpu = Query("SELECT Name, MaxClockSpeed FROM Win32_Processor",
                item => (Name: Clean(item["Name"]), Mhz: AdvancedDiagnosticsService.ReadInt(item["MaxClockSpeed"]))).FirstOrDefault();
            info.CpuName = cpu.Name ?? "Unknown";
            info.CpuMaxMhz = cpu.Mhz;
        });
        Secondary("Memory", () =>
        {
            var usable = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem",
                item => AdvancedDiagnosticsService.ReadDouble(item["TotalPhysicalMemory"])).FirstOrDefault();
            var installed = Query("SELECT Capacity FROM Win32_PhysicalMemory",
                item => AdvancedDiagnosticsService.ReadDouble(item["Capacity"]) ?? 0).Sum();
            info.TotalRamGiB = usable / BytesPerGiB;
            // The installed modules give the figure on the box (16, not the 15.8 Windows can use).
            info.TotalRamRoundedGiB = installed > 0
                ? (int)Math.Round(installed / BytesPerGiB)
                : info.TotalRamGiB is double gib ? (int)Math.Round(gib) : null;
        });
        Secondary("Motherboard", () =>
        {
            var board = Query("SELECT Manufacturer, Product FROM Win32_BaseBoard",
                item => string.Join(" ", new[] { Clean(item["Manufacturer"]), Clean(item["Product"]) }.OfType<string>()))
                .FirstOrDefault();
            info.Motherboard = string.IsNullOrEmpty(board) ? "Unknown" : board;
        });
        Secondary("Graphics", () =>
        {
            // AdapterRAM is a 32-bit value, so WMI reports at most 4095 MB.
            info.Gpus = Query("SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController",
                item => new GpuInfo
                {
                    Name = Clean(item["Name"]) ?? "Unknown",
                    VramMB = AdvancedDiagnosticsService.ReadDouble(item["AdapterRAM"]) is > 0 and var bytes
                        ? (bytes / 1024 / 1024).ToString("0", CultureInfo.InvariantCulture)
                        : "Unknown",
                    Driver = Clean(item["DriverVersion"]) ?? "Unknown",
                    DriverDate = DriverDate(item["DriverDate"]?.ToString()),
                });
            var primary = info.Gpus.FirstOrDefault();
            info.PrimaryGpu = primary?.Name ?? "Unknown";
            info.GpuDriverVersion = primary?.Driver ?? "Unknown";
            info.GpuDriverDate = primary?.DriverDate;
        });
        Secondary("Battery", () =>
        {
            var battery = Query("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery",
                item => (Percent: AdvancedDiagnosticsService.ReadInt(item["EstimatedChargeRemaining"]), Status: AdvancedDiagnosticsService.ReadInt(item["BatteryStatus"])))
                .FirstOrDefault();
            // No battery keeps the pair BatteryFormatter shows as "No battery detected".
            info.BatteryPercentage = battery.Percent?.ToString(CultureInfo.InvariantCulture) ?? "Unknown";
            info.BatteryState = battery.Percent is null ? "Not available" : BatteryStateText(battery.Status);
        });
        Secondary("Network", () =>
        {
            var adapters = Query(
                "SELECT InterfaceIndex, IPAddress, DefaultIPGateway, MACAddress " +
                "FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True",
                item => new Adapter(AdvancedDiagnosticsService.ReadInt(item["InterfaceIndex"]), Strings(item["IPAddress"]),
                    Strings(item["DefaultIPGateway"]), Clean(item["MACAddress"])));
            var selected = NetworkAdapterSelector.Choose(adapters,
                    adapter => adapter.Index,
                    adapter => adapter.Gateways.Any(gateway => gateway.Contains('.')),
                    NetworkAdapterSelector.ReadDefaultRoutes())
                ?? adapters.FirstOrDefault();
            // An IPv4 address outside 169.254 (no address assigned) wins, as in the diagnostics scan.
            info.IpAddress = selected?.Ips.FirstOrDefault(ip => ip.Contains('.') && !ip.StartsWith("169.254", StringComparison.Ordinal))
                ?? selected?.Ips.FirstOrDefault() ?? "Unknown";
            // WMI separates with colons; MacMasked expects the dashed form "00-1A-2B-...".
            info.MacAddress = selected?.Mac?.Replace(':', '-') ?? "Unavailable";
        });
    }

    public void LoadWindowsUpdate(MachineInfo info) =>
        // Max ignores entries whose date cannot be read; none at all gives null.
        info.LastWindowsUpdate = Query("SELECT InstalledOn FROM Win32_QuickFixEngineering",
            item => HotfixDate(item["InstalledOn"]?.ToString()), timeout: SlowQueryTimeout).Max();

    public void LoadPendingReboot(MachineInfo info)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        info.PendingReboot = PendingRebootKeys.Any(path =>
        {
            using var key = root.OpenSubKey(path);
            return key is not null;
        });
    }

    public void LoadCriticalEvents(MachineInfo info)
    {
        var query = new EventLogQuery("System", PathType.LogName, SystemQueryHelper.BuildEventXPath(7, 1));
        using var reader = new EventLogReader(query);
        var count = 0;
        while (reader.ReadEvent() is { } record)
        {
            record.Dispose();
            count++;
        }
        info.CriticalEventCount7Days = count;
    }

    /// <summary>The reader catches its own failures and answers null (unknown) for them.</summary>
    public void LoadSecurity(MachineInfo info) => info.FirewallEnabled = WindowsFirewallReader.ReadEffectiveState();

    /// <summary>
    /// For example "C: 476.34 GB Total, 120.5 GB Free - Samsung SSD 980 PRO 500GB (SSD)".
    /// </summary>
    public void LoadStorageDetails(MachineInfo info)
    {
        var drive = SystemDrive.Current;
        // Run beside Hardware, this stage gets the basics without disks, so it reads the drive itself.
        var disk = MachineSummaryFormatter.FindSystemDisk(info, drive)
            ?? ReadFixedDisks($"DeviceID='{SystemQueryHelper.EscapeWql(drive)}'").FirstOrDefault();
        if (disk is null)
        {
            info.StorageLine = "Unknown";
            return;
        }

        var line = drive + " " + MachineSummaryFormatter.Disk(disk);
        string? model = null;
        Secondary("System disk model", () =>
        {
            var index = Query(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{SystemQueryHelper.EscapeWql(drive)}'}} " +
                "WHERE AssocClass=Win32_LogicalDiskToPartition",
                item => AdvancedDiagnosticsService.ReadInt(item["DiskIndex"])).FirstOrDefault(value => value is not null);
            if (index is null)
                return;
            model = Query($"SELECT FriendlyName, MediaType FROM MSFT_PhysicalDisk WHERE DeviceId='{index}'",
                item => Clean(item["FriendlyName"]) is { } name
                    ? $"{name} ({AdvancedDiagnosticsService.MediaTypeText(AdvancedDiagnosticsService.ReadInt(item["MediaType"]))})"
                    : null,
                StorageScope).FirstOrDefault();
        });
        info.StorageLine = model is null ? line : line + " - " + model;
    }

    /// <summary>
    /// The registry still says "Windows 10" on Windows 11, which starts at build 22000.
    /// </summary>
    internal static string WindowsProductName(string registryName, string? build) =>
        int.TryParse(build, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number >= 22000 &&
        registryName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase)
            ? "Windows 11" + registryName["Windows 10".Length..]
            : registryName;

    /// <summary>
    /// SoftwareLicensingProduct.LicenseStatus, in the spellings DisplayValues translates.
    /// </summary>
    internal static string ActivationText(int? licenseStatus) => licenseStatus switch
    {
        0 => "Not Activated",
        1 => "Activated",
        2 => "OOB Grace",
        3 => "OOT Grace",
        4 => "Non-genuine Grace",
        5 => "Notification",
        6 => "Extended Grace",
        _ => "Unknown"
    };

    /// <summary>
    /// "Windows(R) Operating System, OEM_DM channel" gives "OEM_DM"; other text gives "Not available".
    /// </summary>
    internal static string LicenseChannel(string? description)
    {
        const string suffix = " channel";
        var text = description?.Trim();
        if (text is null || !text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            return "Not available";
        var comma = text.LastIndexOf(", ", StringComparison.Ordinal);
        var start = comma < 0 ? 0 : comma + 2;
        var end = text.Length - suffix.Length;
        var channel = start < end ? text[start..end].Trim() : "";
        return channel.Length == 0 ? "Not available" : channel;
    }

    /// <summary>
    /// Win32_Battery.BatteryStatus, in the spellings DisplayValues translates. The three
    /// "Charging and ..." codes all read "Charging".
    /// </summary>
    internal static string BatteryStateText(int? batteryStatus) => batteryStatus switch
    {
        1 => "Discharging",
        2 => "AC (not charging)",
        3 => "Fully charged",
        4 => "Low",
        5 => "Critical",
        6 or 7 or 8 or 9 => "Charging",
        11 => "Partially charged",
        _ => "Unknown"
    };

    /// <summary>
    /// Win32_QuickFixEngineering.InstalledOn is "M/d/yyyy" whatever the display language;
    /// "yyyyMMdd" also occurs. Other text gives null.
    /// </summary>
    internal static DateTime? HotfixDate(string? installedOn) =>
        DateTime.TryParseExact(installedOn?.Trim(), ["M/d/yyyy", "yyyyMMdd"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>
    /// A CIM datetime such as "20230515000000.000000-000". Only the date part is read, so the
    /// offset cannot move the day.
    /// </summary>
    internal static DateTime? DriverDate(string? cimDateTime) =>
        cimDateTime is { Length: >= 8 } &&
        DateTime.TryParseExact(cimDateTime[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>
    /// "3d 4h 12m"; under a day "4h 12m".
    /// </summary>
    internal static string FormatUptime(TimeSpan uptime) =>
        uptime.Days > 0
            ? $"{uptime.Days}d {uptime.Hours}h {uptime.Minutes}m"
            : $"{uptime.Hours}h {uptime.Minutes}m";

    private static List<DiskInfo> ReadFixedDisks(string condition) =>
        Query("SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE " + condition,
            item => new DiskInfo
            {
                Id = Clean(item["DeviceID"]) ?? "Unknown",
                TotalGB = Math.Round((AdvancedDiagnosticsService.ReadDouble(item["Size"]) ?? 0) / BytesPerGiB, 2),
                FreeGB = Math.Round((AdvancedDiagnosticsService.ReadDouble(item["FreeSpace"]) ?? 0) / BytesPerGiB, 2),
            });

    /// <summary>
    /// Reads every result inside the loop, because EnumerateResults disposes each one as it moves on.
    /// </summary>
    private static List<T> Query<T>(string query, Func<ManagementBaseObject, T> read,
        string scope = @"root\cimv2", TimeSpan? timeout = null)
    {
        using var searcher = timeout is { } limit
            ? SystemQueryHelper.CreateSearcher(scope, query, limit)
            : SystemQueryHelper.CreateSearcher(scope, query);
        return SystemQueryHelper.EnumerateResults(searcher).Select(read).ToList();
    }

    /// <summary>
    /// A secondary read that fails is logged and leaves its fields as they were: the defaults on a
    /// first load, the last known values on a refresh.
    /// </summary>
    private static void Secondary(string part, Action read)
    {
        try
        {
            read();
        }
        catch (Exception error)
        {
            DiagnosticsLog.Warning($"{part} information unavailable: {error.Message}");
        }
    }

    private static string? Clean(object? value) =>
        value?.ToString()?.Trim() is { Length: > 0 } text ? text : null;

    private static string[] Strings(object? value) =>
        (value as string[] ?? []).Where(text => !string.IsNullOrWhiteSpace(text)).ToArray();

    private sealed record Adapter(int? Index, string[] Ips, string[] Gateways, string? Mac);
}
