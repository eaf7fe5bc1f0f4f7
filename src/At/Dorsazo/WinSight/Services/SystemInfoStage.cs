/*
 * Describes the machine-information gathering as a list of stages, each pairing a progress marker
 * with a loader that fills a MachineInfo and a merge delegate that copies only that stage's fields
 * from a loaded instance into a target. CreateAll builds seven stages in a fixed order, binding
 * each loader to the given SystemInfoService, so a caller can fill a separate MachineInfo per
 * stage and fold each result into one shared object.
 */
using System.Collections.Generic;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Services
{
    public sealed record SystemInfoStage(
        SystemInfoProgress Progress,
        Action<MachineInfo> Load,
        Action<MachineInfo, MachineInfo> Merge)
    {
        /// <summary>
        /// Stages from WindowsUpdate onward merge a single property each; the Firewall stage copies
        /// only FirewallEnabled, so any other field LoadSecurity sets on its instance is not
        /// carried into the target.
        /// </summary>
        public static IReadOnlyList<SystemInfoStage> CreateAll(SystemInfoService service) =>
        [
            new(SystemInfoProgress.Licensing, service.LoadLicensing, MergeLicensing),
            new(SystemInfoProgress.Hardware, service.LoadHardware, MergeHardware),
            new(SystemInfoProgress.WindowsUpdate, service.LoadWindowsUpdate, (target, loaded) => target.LastWindowsUpdate = loaded.LastWindowsUpdate),
            new(SystemInfoProgress.PendingReboot, service.LoadPendingReboot, (target, loaded) => target.PendingReboot = loaded.PendingReboot),
            new(SystemInfoProgress.CriticalEvents, service.LoadCriticalEvents, (target, loaded) => target.CriticalEventCount7Days = loaded.CriticalEventCount7Days),
            new(SystemInfoProgress.Firewall, service.LoadSecurity, (target, loaded) => target.FirewallEnabled = loaded.FirewallEnabled),
            new(SystemInfoProgress.StorageDetails, service.LoadStorageDetails, (target, loaded) => target.StorageLine = loaded.StorageLine)
        ];

        /// <summary>
        /// Overwrites the target's licensing fields unconditionally, so null or default values the
        /// loader left in place replace whatever the target held.
        /// </summary>
        private static void MergeLicensing(MachineInfo target, MachineInfo loaded)
        {
            target.LicenseChannel = loaded.LicenseChannel;
            target.ProductKeyChannel = loaded.ProductKeyChannel;
            target.OemKey = loaded.OemKey;
            target.Activation = loaded.Activation;
            target.ActivationDescription = loaded.ActivationDescription;
            target.InstalledKeySuffix = loaded.InstalledKeySuffix;
        }

        /// <summary>
        /// Copies every hardware, battery and network field the hardware loader produces, replacing
        /// the target's prior values.
        /// </summary>
        private static void MergeHardware(MachineInfo target, MachineInfo loaded)
        {
            target.CpuName = loaded.CpuName;
            target.CpuMaxMhz = loaded.CpuMaxMhz;
            target.TotalRamGiB = loaded.TotalRamGiB;
            target.TotalRamRoundedGiB = loaded.TotalRamRoundedGiB;
            target.Motherboard = loaded.Motherboard;
            target.Uptime = loaded.Uptime;
            target.Disks = loaded.Disks;
            target.Gpus = loaded.Gpus;
            target.PrimaryGpu = loaded.PrimaryGpu;
            target.GpuDriverVersion = loaded.GpuDriverVersion;
            target.GpuDriverDate = loaded.GpuDriverDate;
            target.BatteryPercentage = loaded.BatteryPercentage;
            target.BatteryState = loaded.BatteryState;
            target.IpAddress = loaded.IpAddress;
            target.MacAddress = loaded.MacAddress;
        }
    }
}
