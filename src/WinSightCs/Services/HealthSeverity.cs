/*
 * Severity levels for reported health, with Unknown as its own state.
 */
namespace At.Dorsazo.WinSight.Services;

public enum HealthSeverity
{
    Good,
    Attention,
    ActionNeeded,
    Unknown
}
