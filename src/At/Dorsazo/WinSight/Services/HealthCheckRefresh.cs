/*
 * Maps each health check to three things: the progress label shown while it refreshes, the load
 * stages it covers, and the SystemInfoService loaders that repopulate the shared MachineInfo. The
 * three switches must list the same checks. A HealthCheckId missing from any of them reaches the
 * default case and throws ArgumentOutOfRangeException.
 */
namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// One subset refresh exists for each health check. It reloads only the
/// machine information that feeds that check.
/// </summary>
public static class HealthCheckRefresh
{
    public static SystemInfoProgress Progress(HealthCheckId check) => check switch
    {
        HealthCheckId.Storage => SystemInfoProgress.RefreshingStorage,
        HealthCheckId.Updates => SystemInfoProgress.RefreshingWindowsUpdate,
        HealthCheckId.Reboot => SystemInfoProgress.RefreshingPendingReboot,
        HealthCheckId.Activation => SystemInfoProgress.RefreshingActivation,
        HealthCheckId.Events => SystemInfoProgress.RefreshingCriticalEvents,
        HealthCheckId.Firewall => SystemInfoProgress.RefreshingFirewall,
        _ => throw new ArgumentOutOfRangeException(nameof(check))
    };

    /// <summary>
    /// Stages line up with the loader calls in Load. Storage lists two stages because Load runs
    /// both the hardware and the storage-detail loaders for it.
    /// </summary>
    public static IReadOnlyList<SystemInfoProgress> Stages(HealthCheckId check) => check switch
    {
        HealthCheckId.Storage => [SystemInfoProgress.Hardware, SystemInfoProgress.StorageDetails],
        HealthCheckId.Updates => [SystemInfoProgress.WindowsUpdate],
        HealthCheckId.Reboot => [SystemInfoProgress.PendingReboot],
        HealthCheckId.Activation => [SystemInfoProgress.Licensing],
        HealthCheckId.Events => [SystemInfoProgress.CriticalEvents],
        HealthCheckId.Firewall => [SystemInfoProgress.Firewall],
        _ => throw new ArgumentOutOfRangeException(nameof(check))
    };

    public static void Load(SystemInfoService service, Models.MachineInfo info, HealthCheckId check)
    {
        switch (check)
        {
            case HealthCheckId.Storage:
                // Hardware loads before storage details, the same order as in the Storage entry of
                // Stages.
                service.LoadHardware(info);
                service.LoadStorageDetails(info);
                break;
            case HealthCheckId.Updates:
                service.LoadWindowsUpdate(info);
                break;
            case HealthCheckId.Reboot:
                service.LoadPendingReboot(info);
                break;
            case HealthCheckId.Activation:
                service.LoadLicensing(info);
                break;
            case HealthCheckId.Events:
                service.LoadCriticalEvents(info);
                break;
            case HealthCheckId.Firewall:
                // The Firewall check reloads through LoadSecurity, which matches its single
                // Firewall stage.
                service.LoadSecurity(info);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(check));
        }
    }
}
