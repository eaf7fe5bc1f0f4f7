/*
 * Holds mutable machine details: OS and licensing strings, network identity, hardware lists and
 * nullable health readings. Text fields start at placeholder words such as Unknown or Unavailable
 * rather than null, while numeric and boolean readings stay null until filled. The masked
 * properties recompute partly hidden forms of the key and MAC strings on every read, and Clone
 * gives a copy whose GPU and disk lists can be edited without touching the source.
 */
namespace WinSightCs.Models;

public class DiskInfo
{
    public string? Id { get; set; }
    public double TotalGB { get; set; }
    public double FreeGB { get; set; }
    /// <summary>
    /// Clamped at zero, so a disk reporting 100 total and 120 free shows 0 used instead of -20.
    /// </summary>
    public double UsedGB => Math.Max(0, TotalGB - FreeGB);
}

public class GpuInfo
{
    public string? Name { get; set; }
    public string? VramMB { get; set; }
    public string? Driver { get; set; }
    public string? DriverDate { get; set; }
}

public class MachineInfo
{
    // Security
    public string ProductKeyMasked => MaskKey(ProductKey);
    public string OemKeyMasked => MaskKey(OemKey);
    /// <summary>
    /// None of the three masked values is stored, so changing the underlying string changes them on
    /// the next read.
    /// </summary>
    public string MacMasked => MaskMac(MacAddress);

    // OS
    public string ProductName { get; set; } = "Unknown";
    public string ProductId { get; set; } = "Unknown";
    public string ProductKey { get; set; } = "Unavailable";
    public string OemKey { get; set; } = "Unavailable";
    public string Activation { get; set; } = "Unknown";
    public string ActivationDescription { get; set; } = "Unknown";
    public string InstalledKeySuffix { get; set; } = "";
    public string InstallDate { get; set; } = "Unknown";
    public string BuildLab { get; set; } = "Unknown";
    public string EditionId { get; set; } = "Unknown";
    public string WindowsDir { get; set; } = "Unknown";
    public string SystemRoot { get; set; } = "Unknown";
    public string DisplayVersion { get; set; } = "Unknown";
    public string OsBuild { get; set; } = "Unknown";
    public string LicenseChannel { get; set; } = "Not available";
    public string ProductKeyChannel { get; set; } = "Not available";
    /// <summary>
    /// These three defaults are read from the environment at construction, so a new instance
    /// already holds the current user, machine name and OS bitness.
    /// </summary>
    public string UserName { get; set; } = Environment.UserName;
    public string ComputerName { get; set; } = Environment.MachineName;
    public string OsArch { get; set; } = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
    public string SystemType { get; set; } = "Unknown";
    public string DeviceGuid { get; set; } = "Unknown";
    public string PenTouch { get; set; } = "";
    public string StorageLine { get; set; } = "";
    public string IpAddress { get; set; } = "Unknown";
    public string MacAddress { get; set; } = "Unavailable";

    // Hardware
    public string CpuName { get; set; } = "Unknown";
    public string PrimaryGpu { get; set; } = "Unknown";
    public string GpuDriverVersion { get; set; } = "Unknown";
    public string GpuDriverDate { get; set; } = "Unknown";
    public List<GpuInfo> Gpus { get; set; } = new();
    public List<DiskInfo> Disks { get; set; } = new();
    public string Motherboard { get; set; } = "Unknown";
    public int? CpuMaxMhz { get; set; }
    public double? TotalRamGiB { get; set; }
    public int? TotalRamRoundedGiB { get; set; }
    public string Uptime { get; set; } = "Unknown";
    public string BatteryPercentage { get; set; } = "Unknown";
    public string BatteryState { get; set; } = "Not Available";
    public string LastWindowsUpdate { get; set; } = "Unknown";
    public bool? PendingReboot { get; set; }
    public int? CriticalEventCount7Days { get; set; }
    public bool? FirewallEnabled { get; set; }

    public MachineInfo Clone()
    {
        // MemberwiseClone copies every field shallowly; strings and nullable values need no
        // further work, but the two lists would otherwise be shared.
        var clone = (MachineInfo)MemberwiseClone();
        // Each entry is rebuilt as a new object, so editing an item in the clone leaves the source
        // item unchanged.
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

    private static string MaskKey(string? s)
    {
        // The placeholder default maps to the same Unavailable output as a missing value.
        if (string.IsNullOrWhiteSpace(s) || s == "Unavailable") return "Unavailable";
        var trimmed = s.Trim();
        // Only the last five characters of the trimmed value survive, e.g. AAAAA-BBBBB-CCCCC
        // becomes *****-*****-*****-*****-CCCCC; anything shorter than five characters yields
        // Unavailable.
        return trimmed.Length < 5 ? "Unavailable" : "*****-*****-*****-*****-" + trimmed[^5..];
    }

    /// <summary>
    /// Keeps the first eight characters untrimmed, e.g. 00-11-22-33-44-55 becomes
    /// 00-11-22-**-**-**; values shorter than eight characters yield Unavailable.
    /// </summary>
    private static string MaskMac(string? s) => string.IsNullOrWhiteSpace(s) || s == "Unavailable" || s.Length < 8 ? "Unavailable" : s[..8] + "-**-**-**";
}
