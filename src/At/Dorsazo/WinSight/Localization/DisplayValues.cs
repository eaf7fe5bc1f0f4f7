namespace At.Dorsazo.WinSight.Localization;

// Translates constant snapshot values at their presentation boundary. The snapshot and
// mismatch detection always work on raw collector text: e.g. "Running" means running
// under every language. Only what is shown — the table cells and, already folded into
// those cells, the exports — passes through here.
public static class DisplayValues
{
    /// <summary>
    /// One table per domain, each matched whole-string and case-insensitively, without trimming.
    /// Two collector spellings may share a key, as "Pred Fail" and "Predictive failure" do. Any
    /// maps nothing, so only the placeholders below translate there.
    /// </summary>
    internal static IReadOnlyDictionary<ValueDomain, Dictionary<string, string>> Domains { get; } =
        new Dictionary<ValueDomain, Dictionary<string, string>>
        {
            [ValueDomain.Any] = Map(),

            [ValueDomain.Activation] = Map(
                ("Activated", "Value_Activated"),
                ("Not Activated", "Value_NotActivated"),
                ("OOB Grace", "Value_OobGrace"),
                ("OOT Grace", "Value_OotGrace"),
                ("Non-genuine Grace", "Value_NonGenuineGrace"),
                ("Notification", "Value_Notification"),
                ("Extended Grace", "Value_ExtendedGrace")),

            [ValueDomain.Battery] = Map(
                ("Discharging", "Value_Discharging"),
                ("AC (not charging)", "Value_AcNotCharging"),
                ("Fully charged", "Value_FullyCharged"),
                ("Low", "Value_BatteryLow"),
                ("Critical", "Value_BatteryCritical"),
                ("Charging", "Value_Charging"),
                ("Partially charged", "Value_PartiallyCharged")),

            [ValueDomain.StartupSource] = Map(
                ("Current user", "Value_CurrentUser"),
                ("All users", "Value_AllUsers"),
                ("All users (32-bit)", "Value_AllUsers32Bit"),
                ("Startup folder", "Value_StartupFolder"),
                ("Common startup folder", "Value_CommonStartupFolder")),

            // "Healthy" and "Error" are common enough that Domain confinement is what
            // keeps an event message containing them out of this table.
            [ValueDomain.Disk] = Map(
                ("Healthy", "Value_Healthy"),
                ("Good", "Value_Good"),
                ("Warning", "Value_Warning"),
                ("Unhealthy", "Value_Unhealthy"),
                ("OK", "Value_Ok"),
                ("OK (fallback)", "Value_OkFallback"),
                ("Degraded", "Value_Degraded"),
                ("Stressed", "Value_Stressed"),
                ("Pred Fail", "Value_PredictiveFailure"),
                ("Predictive failure", "Value_PredictiveFailure"),
                ("Error", "Value_Error"),
                ("Non-recoverable error", "Value_NonRecoverableError"),
                ("In service", "Value_InService"),
                ("No Contact", "Value_NoContact"),
                ("Lost communication", "Value_LostCommunication"),
                ("Unspecified", "Value_Unspecified"),
                ("Physical disk", "Value_PhysicalDisk"),
                ("N/A", "Value_NotApplicable")),

            // The health word inside a disk-life cell such as "87.5% (Healthy)".
            [ValueDomain.Health] = Map(
                ("Healthy", "Value_Healthy"),
                ("Warning", "Value_Warning"),
                ("Unhealthy", "Value_Unhealthy")),

            [ValueDomain.Network] = Map(
                ("Connected", "Value_Connected"),
                ("Disconnected", "Value_Disconnected"),
                ("No active IP adapter", "Value_NoActiveIpAdapter"),
                ("Network adapter unavailable", "Value_NetworkAdapterUnavailable"),
                ("Network adapter", "Value_NetworkAdapter")),

            [ValueDomain.ServiceState] = Map(
                ("Running", "Value_Running"),
                ("Stopped", "Value_Stopped"),
                ("Paused", "Value_Paused"),
                ("Start Pending", "Value_StartPending"),
                ("Stop Pending", "Value_StopPending"),
                ("Pause Pending", "Value_PausePending"),
                ("Continue Pending", "Value_ContinuePending")),

            [ValueDomain.ServiceStartMode] = Map(
                ("Auto", "Value_StartAutomatic"),
                ("Manual", "Value_StartManual"),
                ("Disabled", "Value_StartDisabled")),

            [ValueDomain.EventMessage] = Map(
                ("No event message was provided.", "Value_NoEventMessage")),

            [ValueDomain.Device] = Map(
                ("Unknown device", "Value_UnknownDevice"),
                ("Device", "Value_Device")),
        };

    // Domain-blind: "Unknown" and the rest are used in Domains too, but a screen that
    // is loading or not collected yet may name a fact of any domain.
    private static readonly Dictionary<string, string> PlaceholderKeys = Map(
        ("Unknown", "Common_Unknown"),
        ("Unavailable", "Common_Unavailable"),
        ("Not available", "Common_NotAvailable"));

    /// <summary>
    /// The domain table is checked first, so its entry wins over a placeholder with the same text.
    /// Every ValueDomain needs an entry in Domains, or the indexer throws.
    /// </summary>
    internal static string? KeyFor(ValueDomain domain, string value) =>
        Domains[domain].TryGetValue(value, out var key) || PlaceholderKeys.TryGetValue(value, out key)
            ? key
            : null;

    /// <summary>
    /// Text with no key is shown unchanged. Under German, "Running" in ServiceState becomes the
    /// Value_Running text, while an unlisted "Starting" stays "Starting".
    /// </summary>
    public static string Translate(ValueDomain domain, string value) =>
        KeyFor(domain, value) is { } key ? Loc.T(key) : value;

    public static string Translate(DisplayValue value) => Translate(value.Domain, value.Raw);

    /// <summary>
    /// ToDictionary throws on a duplicate collector text. Because matching ignores case, adding
    /// "Ok" beside "OK" in one domain would fail when the type initializes.
    /// </summary>
    private static Dictionary<string, string> Map(params (string Collector, string Key)[] entries) =>
        entries.ToDictionary(entry => entry.Collector, entry => entry.Key, StringComparer.OrdinalIgnoreCase);
}
