/*
 * Declares the fixed codes shared by the health check, the pages, the system information loader
 * and the diagnostics: which check, page, text or load step is meant, and how load, crashes and
 * folder rights are classed.
 */
namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// In evaluation order.
/// </summary>
public enum HealthCheckId
{
    Storage,
    Updates,
    Reboot,
    Activation,
    Events,
    Firewall
}

public enum AppPage
{
    Home,
    Windows,
    System,
    Repair
}

public enum HealthTextCode
{
    /// <summary>
    /// The six Loading codes follow the HealthCheckId order.
    /// </summary>
    StorageLoading,
    UpdatesLoading,
    RebootLoading,
    ActivationLoading,
    EventsLoading,
    FirewallLoading,
    SystemDriveUnavailable,
    StorageFree,
    StorageFreeUpSoon,
    StorageGettingLow,
    StorageNoAction,
    UpdateDateUnavailable,
    UpdatedToday,
    UpdatedYesterday,
    UpdatedDaysAgo,
    UpdatesResolveFailures,
    UpdatesCheckWhenConvenient,
    UpdatesRecent,
    RebootStatusUnavailable,
    RebootPending,
    RebootWhenConvenient,
    RebootNone,
    RebootNotRequired,
    ActivationUnavailable,
    WindowsActivated,
    NoActivationAction,
    ActivationState,
    ReviewActivation,
    EventsUnavailable,
    CriticalEvents,
    CriticalEvent,
    ReviewRecurringFailures,
    ReviewEventIfProblems,
    NoCriticalEvents,
    NoEventAction,
    FirewallUnavailable,
    FirewallDisabled,
    ReviewFirewall,
    FirewallEnabled,
    FirewallNoAction,
    RefreshIfUnavailable
}

/// <summary>
/// Load stages, the overall status, and the per-check refreshes.
/// </summary>
public enum SystemInfoProgress
{
    /// <summary>
    /// These stages run in the same order as LoadSystemInfoProgressivelyAsync, basics first and
    /// storage details last.
    /// </summary>
    Basics,
    Licensing,
    Hardware,
    WindowsUpdate,
    PendingReboot,
    CriticalEvents,
    Firewall,
    StorageDetails,
    /// <summary>
    /// The two overall results after the stages: everything loaded, or some stage failed.
    /// </summary>
    UpToDate,
    Incomplete,
    /// <summary>
    /// One per refresh key of RefreshHealthAreaAsync, in HealthCheckId order.
    /// </summary>
    RefreshingStorage,
    RefreshingWindowsUpdate,
    RefreshingPendingReboot,
    RefreshingActivation,
    RefreshingCriticalEvents,
    RefreshingFirewall
}

public enum DiagnosticSignalCode
{
    /// <summary>
    /// Unknown is member 0, so a default value reads as Unknown rather than as a result.
    /// </summary>
    Unknown,
    NoIssues,
    NoneDetected,
    LooksNormal,
    HighLoad,
    ErrorsFound,
    CleanErrorLog,
    DriverIssues,
    DiskIssues,
    CrashesDetected,
    CoreServiceIssues
}

public enum LoadLevel
{
    /// <summary>
    /// Unknown is member 0, so an unset level is never mistaken for Normal.
    /// </summary>
    Unknown,
    Normal,
    Elevated,
    High
}

/// <summary>
/// A crash group is ordered by kind and its first member supplies the details, so the kinds that
/// carry the most detail come first.
/// </summary>
public enum CrashEventKind
{
    BugCheck,
    KernelPower,
    UnexpectedShutdown,
    ApplicationError,
    DotNetRuntime,
    ApplicationHang
}

public enum FolderProtection
{
    AdminOnly,
    UserWritable,
    Unverified
}
