/*
 * Levels of risk for a repair action, from Check to Advanced.
 */
using System.Text.Json;

namespace At.Dorsazo.WinSight.Repair;

public enum RepairRiskLevel
{
    Check,
    Repair,
    Advanced
}
