/*
 * Immutable record of one storage device's type, health, status and optional size.
 */
namespace At.Dorsazo.WinSight.Models;

public sealed record StorageHealthItem(
    string Name,
    string MediaType,
    string Health,
    string OperationalStatus,
    double? SizeGiB);
