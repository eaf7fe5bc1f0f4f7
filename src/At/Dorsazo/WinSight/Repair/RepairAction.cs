using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Repair;

/// <summary>
/// A documented repair command with its elevation requirement and expected duration.
/// </summary>
public sealed record RepairAction(
    string Id,
    string Title,
    string Command,
    string Arguments = "",
    bool NeedsAdmin = false,
    RepairRiskLevel RiskLevel = RepairRiskLevel.Check,
    bool MayNeedReboot = false,
    int? TimeoutSeconds = null,
    RepairRuntime Runtime = RepairRuntime.UnderTwoMinutes,
    bool HasOwnHeadsUp = false,
    bool LaunchViaShell = false)
{
    /// <summary>True when the risk level is anything other than a plain check.</summary>
    public bool IsRisky => RiskLevel != RepairRiskLevel.Check;

    /// <summary>
    /// Empty or whitespace-only Arguments yield the bare command with no trailing space, e.g.
    /// "wsreset" with "" gives "wsreset".
    /// </summary>
    public string CommandLine => string.IsNullOrWhiteSpace(Arguments)
        ? Command
        : Command + " " + Arguments;
}

/// <summary>
/// Groups actions under one category id; the list order is the order they are returned in.
/// </summary>
public sealed record RepairActionCategory(
    RepairCategoryId Id,
    IReadOnlyList<RepairAction> Actions);
