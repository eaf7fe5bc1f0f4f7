/*
 * Mutable holder of collected machine facts. String fields start at placeholder text such as
 * "Unknown", "Unavailable" or "Not available", and nullable fields mark values that may be
 * missing. The masked properties recompute display forms of the product keys and MAC address on
 * every read. Clone returns a copy whose GPU and disk lists hold new items, so changing either
 * list or its entries leaves the original untouched.
 */
namespace At.Dorsazo.WinSight.Models;

public class MachineInfo
{
    public string ProductName { get; set; } = "Unknown";
    public string ProductId { get; set; } = "Unknown";
    public string ProductKey { get; set; } = "Unavailable";
    public string OemKey { get; set; } = "Unavailable";

    public string ProductKeyMasked => MaskKey(ProductKey);

    public string OemKeyMasked     => MaskKey(OemKey);

    public string Activation { get; set; } = "Unknown";

    public string ActivationDescription { get; set; } = "Unknown";

    public string InstalledKeySuffix { get; set; } = "";

    public string BuildLab { get; set; } = "Unknown";

    public string EditionId { get; set; } = "Unknown";

    public DateTime? InstallDate { get; set; }

    public string WindowsDir { get; set; } = "Unknown";

    public string SystemRoot { get; set; } = "Unknown";

    public string DisplayVersion { get; set; } = "Unknown";

    public string OsBuild { get; set; } = "Unknown";

    public string LicenseChannel    { get; set; } = "Not available";

    public string ProductKeyChannel { get; set; } = "Not available";

    /// <summary>
    /// These three defaults are read from the running process's environment when the object is
    /// constructed.
    /// </summary>
    public string UserName { get; set; } = Environment.UserName;

    public string ComputerName { get; set; } = Environment.MachineName;

    public string OsArch { get; set; } =
        Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";

    public string DeviceGuid { get; set; } = "Unknown";

    public string StorageLine { get; set; } = "";

    public string IpAddress { get; set; } = "Unknown";

    public string MacAddress { get; set; } = "Unavailable";

    public string MacMasked => MaskMac(MacAddress);

    public string CpuName { get; set; } = "Unknown";

    public int? CpuMaxMhz { get; set; }

    public double? TotalRamGiB { get; set; }

    public int? TotalRamRoundedGiB { get; set; }

    public string PrimaryGpu { get; set; } = "Unknown";

    public string GpuDriverVersion { get; set; } = "Unknown";

    public DateTime? GpuDriverDate { get; set; }

    public List<GpuInfo> Gpus { get; set; } = new();

    public List<DiskInfo> Disks { get; set; } = new();

    public string Motherboard { get; set; } = "Unknown";

    public string Uptime { get; set; } = "Unknown";

    public DateTime? LastWindowsUpdate { get; set; }

    public bool? PendingReboot { get; set; }

    public int? CriticalEventCount7Days { get; set; }

    public string BatteryPercentage { get; set; } = "Unknown";

    public string BatteryState { get; set; } = "Not available";

    public bool? FirewallEnabled { get; set; }

    public MachineInfo Clone()
    {
        // MemberwiseClone shares every reference field; strings are immutable, but the two lists
        // would be shared, so they are rebuilt below. Any new mutable reference field would need
        // the same treatment.
        var clone = (MachineInfo)MemberwiseClone();
        clone.Gpus = Gpus.Select(gpu => new GpuInfo
        {
            Name = gpu.Name,
            VramMB = gpu.VramMB,
            Driver = gpu.Driver,
            DriverDate = gpu.DriverDate
        }).ToList();
        clone.Disks = Disks.Select(disk => new DiskInfo
        {
            Id = disk.Id,
            TotalGB = disk.TotalGB,
            FreeGB = disk.FreeGB
        }).ToList();
        return clone;
    }

    private static string MaskKey(string key)
    {
        // Blank input, "Unavailable", or a trimmed key shorter than 5 characters all give
        // "Unavailable". Otherwise only the last 5 characters of the trimmed key follow the fixed
        // mask.
        if (string.IsNullOrWhiteSpace(key) || key == "Unavailable") return "Unavailable";
        var trimmed = key.Trim();
        if (trimmed.Length < 5) return "Unavailable";

        return "*****-*****-*****-*****-" + trimmed.Substring(trimmed.Length - 5);
    }

    private static string MaskMac(string mac)
    {
        // Keeps the first 8 characters, so "00-1A-2B-3C-4D-5E" becomes "00-1A-2B-**-**-**"; input
        // shorter than 8 characters gives "Unavailable".
        if (string.IsNullOrWhiteSpace(mac) || mac == "Unavailable" || mac.Length < 8)
            return "Unavailable";
        
        return mac.Substring(0, 8) + "-**-**-**";
    }
}
