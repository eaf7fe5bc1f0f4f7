using System.Reflection;
using At.Dorsazo.WinSight.Models;
using At.Dorsazo.WinSight.Services;
using At.Dorsazo.WinSight.ViewModels;

namespace WinSight.Tests;

public class SystemInfoTests
{
    [Fact]
    public async Task ProgressiveLoad_OnAMachineWithoutWindows_EndsIncompleteWithoutThrowing()
    {
        var model = new HealthViewModel(SystemInfoSource.Create);
        var changes = 0;
        model.InfoChanged += () => changes++;

        await model.LoadAsync();

        Assert.False(model.IsLoading);
        Assert.False(model.IsComplete);
        Assert.Equal(SystemInfoProgress.Incomplete, model.LoadStage);
        Assert.True(changes >= 2);
    }

    [Fact]
    public async Task FailedStage_LeavesTheLoadIncomplete_UntilItsCheckIsRefreshed()
    {
        var source = new SystemInfoSource(
            () => new MachineInfo { ProductName = "Windows 11 Pro" },
            [
                new(SystemInfoProgress.PendingReboot, info => info.PendingReboot = true, (target, loaded) => target.PendingReboot = loaded.PendingReboot),
                new(SystemInfoProgress.Firewall, _ => throw new InvalidOperationException("no firewall"), (target, loaded) => target.FirewallEnabled = loaded.FirewallEnabled),
            ],
            (info, check) => info.FirewallEnabled = check == HealthCheckId.Firewall);
        var model = new HealthViewModel(() => source);

        await model.LoadAsync();

        Assert.True(model.Info!.PendingReboot);
        Assert.Equal("Windows 11 Pro", model.Info.ProductName);
        Assert.Null(model.Info.FirewallEnabled);
        Assert.Equal(SystemInfoProgress.Incomplete, model.LoadStage);

        await model.RefreshCheckAsync(HealthCheckId.Firewall);

        Assert.True(model.Info!.FirewallEnabled);
        Assert.True(model.Info.PendingReboot);
        Assert.Equal(SystemInfoProgress.UpToDate, model.LoadStage);
    }

    public static TheoryData<SystemInfoProgress, string[]> StageFields => new()
    {
        { SystemInfoProgress.Licensing, ["LicenseChannel", "ProductKeyChannel", "OemKey", "Activation", "ActivationDescription", "InstalledKeySuffix"] },
        { SystemInfoProgress.Hardware, ["CpuName", "CpuMaxMhz", "TotalRamGiB", "TotalRamRoundedGiB", "Motherboard", "Uptime", "Disks", "Gpus", "PrimaryGpu", "GpuDriverVersion", "GpuDriverDate", "BatteryPercentage", "BatteryState", "IpAddress", "MacAddress"] },
        { SystemInfoProgress.WindowsUpdate, ["LastWindowsUpdate"] },
        { SystemInfoProgress.PendingReboot, ["PendingReboot"] },
        { SystemInfoProgress.CriticalEvents, ["CriticalEventCount7Days"] },
        { SystemInfoProgress.Firewall, ["FirewallEnabled"] },
        { SystemInfoProgress.StorageDetails, ["StorageLine"] },
    };

    [Theory]
    [MemberData(nameof(StageFields))]
    public void EachStageMerge_CopiesOnlyItsOwnFields(SystemInfoProgress progress, string[] fields)
    {
        var stage = SystemInfoStage.CreateAll(new SystemInfoService()).Single(s => s.Progress == progress);
        var properties = typeof(MachineInfo).GetProperties().Where(p => p.CanWrite).ToList();
        var loaded = new MachineInfo();
        foreach (var property in properties)
            property.SetValue(loaded, OtherValue(property));
        var target = new MachineInfo();
        var before = new MachineInfo();

        stage.Merge(target, loaded);

        var changed = properties.Where(p => Json(p.GetValue(target)) != Json(p.GetValue(before))).Select(p => p.Name);
        Assert.Equal(fields.Order(), changed.Order());
    }

    private static object? OtherValue(PropertyInfo property) => property.PropertyType switch
    {
        var t when t == typeof(string) => "loaded",
        var t when t == typeof(int?) => 7,
        var t when t == typeof(double?) => 7.5,
        var t when t == typeof(bool?) => true,
        var t when t == typeof(DateTime?) => new DateTime(2024, 5, 14),
        var t when t == typeof(List<GpuInfo>) => new List<GpuInfo> { new() },
        var t when t == typeof(List<DiskInfo>) => new List<DiskInfo> { new() },
        _ => throw new InvalidOperationException(property.Name),
    };

    private static string Json(object? value) => System.Text.Json.JsonSerializer.Serialize(value);

    [Fact]
    public void EveryHealthCheck_RefreshesStagesTheFullLoadHas()
    {
        var loadStages = SystemInfoStage.CreateAll(new SystemInfoService()).Select(s => s.Progress).ToHashSet();
        foreach (var check in Enum.GetValues<HealthCheckId>())
        {
            Assert.StartsWith("Refreshing", HealthCheckRefresh.Progress(check).ToString());
            Assert.All(HealthCheckRefresh.Stages(check), stage => Assert.Contains(stage, loadStages));
        }
        Assert.Equal(
            [SystemInfoProgress.Hardware, SystemInfoProgress.StorageDetails],
            HealthCheckRefresh.Stages(HealthCheckId.Storage));
    }

    [Fact]
    public void Completeness_TheLatestOutcomeOfAStageWins()
    {
        var completeness = new SystemInfoCompleteness();
        completeness.Record(SystemInfoProgress.Hardware, false);
        completeness.Record(SystemInfoProgress.Hardware, false);
        Assert.Equal(SystemInfoProgress.Incomplete, completeness.Status);
        completeness.Record([SystemInfoProgress.Hardware, SystemInfoProgress.StorageDetails], true);
        Assert.Equal(SystemInfoProgress.UpToDate, completeness.Status);
    }

    [Theory]
    [InlineData("Windows 10 Pro", "22631", "Windows 11 Pro")]
    [InlineData("Windows 10 Pro", "19045", "Windows 10 Pro")]
    [InlineData("Windows 10 Home", null, "Windows 10 Home")]
    public void ProductName_NamesWindows11FromItsBuild(string registryName, string? build, string expected) =>
        Assert.Equal(expected, SystemInfoService.WindowsProductName(registryName, build));

    [Fact]
    public void CollectorValues_UseTheSpellingsTheDisplayTablesTranslate()
    {
        Assert.Equal("OEM_DM", SystemInfoService.LicenseChannel("Windows(R) Operating System, OEM_DM channel"));
        Assert.Equal("Not available", SystemInfoService.LicenseChannel("Windows(R) Operating System"));
        Assert.Equal("OOB Grace", SystemInfoService.ActivationText(2));
        Assert.Equal("Unknown", SystemInfoService.ActivationText(null));
        Assert.Equal("Charging", SystemInfoService.BatteryStateText(8));
        Assert.Equal(new DateTime(2024, 5, 14), SystemInfoService.HotfixDate("5/14/2024"));
        Assert.Equal(new DateTime(2024, 5, 14), SystemInfoService.HotfixDate("20240514"));
        Assert.Null(SystemInfoService.HotfixDate("14.05.2024"));
        Assert.Equal(new DateTime(2023, 5, 15), SystemInfoService.DriverDate("20230515000000.000000-000"));
        Assert.Equal("3d 4h 12m", SystemInfoService.FormatUptime(new TimeSpan(3, 4, 12, 0)));
        Assert.Equal("4h 12m", SystemInfoService.FormatUptime(new TimeSpan(4, 12, 0)));
    }
}
