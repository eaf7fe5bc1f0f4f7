namespace At.Dorsazo.WinSight.Localization;

public enum UiLanguage
{
    English,
    German
}

/// <summary>
/// Each member needs its own table in DisplayValues.Domains.
/// </summary>
public enum ValueDomain
{
    Any,
    Activation,
    Battery,
    StartupSource,
    Disk,
    Health,
    Network,
    ServiceState,
    ServiceStartMode,
    EventMessage,
    Device
}

/// <summary>
/// Names the probe in a "data incomplete" or "unavailable" notice.
/// </summary>
public enum ProbeSubject
{
    EventLog,
    Drivers,
    StartupItems,
    Storage
}
