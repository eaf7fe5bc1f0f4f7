namespace At.Dorsazo.WinSight.Export;

/// <summary>
/// Why a saved report snapshot could not be loaded.
/// </summary>
public enum ReportLoadError
{
    Unreadable,
    InvalidJson,
    NotASnapshot
}
