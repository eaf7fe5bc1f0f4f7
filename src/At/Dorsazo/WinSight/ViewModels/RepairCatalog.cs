using At.Dorsazo.WinSight.Localization;
using At.Dorsazo.WinSight.Repair;

namespace At.Dorsazo.WinSight.ViewModels;

/// <summary>
/// Repair-page view state, separated from <see cref="RepairViewModel"/> so it stays free of
/// engine plumbing (engine message handling, tray timers) and unit-testable on its own.
/// </summary>
public sealed record RepairOptions(
    bool IsAdmin,
    bool AdvancedMode,
    bool DryRun,
    bool ConfirmRisky,
    bool ShowAdminActions,
    bool ShowRiskyActions);

/// <summary>One repair action in the catalog view; drives the grid row binding directly.</summary>
public sealed class RepairItem
{
    /// <summary>
    /// This starts true so the catalog shows every action before any filter runs.
    /// </summary>
    public bool IsVisible { get; internal set; } = true;

    internal RepairItem(RepairAction action)
    {
        Action = action;
        // The language is read only here, so this text stays in the language active at
        // construction until the item is rebuilt.
        SearchText = RepairTexts.SearchText(action, Loc.Language);
    }

    public RepairAction Action { get; }

    // Lowercased label + search keywords in the current language; the filter matches against
    // this instead of re-searching the list on every keystroke.
    internal string SearchText { get; }
}

/// <summary>One collapsible phase/group section of the repair catalog.</summary>
public sealed class RepairGroup
{
    public bool IsVisible { get; internal set; } = true;

    /// <summary>
    /// Groups start expanded until the user or a filter changes them.
    /// </summary>
    public bool IsExpanded { get; internal set; } = true;

    internal RepairGroup(string titleKey, IReadOnlyList<RepairItem> items, bool isSmartPanel = false)
    {
        TitleKey = titleKey;
        // The group title text is also fixed at construction; a later language change leaves it
        // stale until the group is rebuilt.
        SearchText = RepairTexts.SearchText(titleKey, Loc.Language);
        Items = items;
        IsSmartPanel = isSmartPanel;
    }

    // Resource key of the group title; the view resolves the current-language string once at
    // build time, so the binding is a plain constant.
    public string TitleKey { get; }

    // Lowercased group title in the current language, so a title match expands every action.
    internal string SearchText { get; }

    public IReadOnlyList<RepairItem> Items { get; }

    public bool IsSmartPanel { get; }

    // User toggle; a non-empty filter forces expansion regardless.
    internal bool IsCollapsedByUser { get; set; }
}

/// <summary>Visible counts after applying the repair search filter.</summary>
public sealed record RepairSearchResult(int Actions, int Groups)
{
    /// <summary>
    /// This is true only when both counts are zero, so any visible group alone keeps the result
    /// non-empty.
    /// </summary>
    public bool IsEmpty => Actions == 0 && Groups == 0;
}

/// <summary>A pending jump to one repair action's row in the catalog.</summary>
public sealed record RepairFocusRequest(RepairAction Action, bool AfterRelaunch);
