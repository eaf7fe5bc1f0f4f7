using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Repair;

/// <summary>Outcome of deciding whether a repair command can start right now.</summary>
public enum RepairStartDecision
{
    Start,
    DryRun,
    NeedsElevation
}

public static class RepairRules
{
    /// <summary>
    /// A dry run wins over the elevation check, so a non-admin dry run of an admin command still
    /// returns DryRun. NeedsElevation is returned only when admin is required and missing.
    /// </summary>
    public static RepairStartDecision Decide(bool dryRun, bool needsAdmin, bool isAdmin)
    {
        if (dryRun)
            return RepairStartDecision.DryRun;

        if (needsAdmin && !isAdmin)
            return RepairStartDecision.NeedsElevation;

        return RepairStartDecision.Start;
    }

    /// <summary>
    /// Health-check rows that designate a matching, known-bounded diagnostic command.
    /// </summary>
    public static string? HealthFocusTitle(HealthCheckId check) =>
        check switch
        {
            HealthCheckId.Updates => "Recent installed updates",
            HealthCheckId.Events => "Recent Critical Events",
            _ => null
        };
}
