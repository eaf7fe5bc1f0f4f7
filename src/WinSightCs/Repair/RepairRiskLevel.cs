using System.Text.Json;

namespace WinSightCs.Repair;

/// <summary>
/// Ordered from least to most invasive repair action.
/// </summary>
public enum RepairRiskLevel
{
    Check,
    Repair,
    Advanced
}
