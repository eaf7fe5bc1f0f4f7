/*
 * Immutable per-date tally of crash, error and warning counts.
 */
namespace At.Dorsazo.WinSight.Models;

public sealed record ReliabilityDay(
    DateTime Date,
    int Crashes,
    int Errors,
    int Warnings);
