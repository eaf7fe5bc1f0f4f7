/*
 * Immutable record of one service's state, start mode and an expected-running flag.
 */
namespace At.Dorsazo.WinSight.Models;

public sealed record ServiceHealthItem(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    bool ExpectedRunning);
