/*
 * Immutable record of one startup entry: its name, command and source.
 */
namespace At.Dorsazo.WinSight.Models;

public sealed record StartupItem(string Name, string Command, string Source);
