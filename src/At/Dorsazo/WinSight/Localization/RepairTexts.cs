using At.Dorsazo.WinSight.Repair;

namespace At.Dorsazo.WinSight.Localization;

// Keys are built from the action id, the category id or the enum value.
public static class RepairTexts
{
    /// <summary>
    /// Key names must match the resource names exactly. Renaming an action id orphans its texts,
    /// and Loc then shows the raw key instead.
    /// </summary>
    internal static string TitleKey(RepairAction action) => $"RepairAction_{action.Id}_Title";
    internal static string TipKey(RepairAction action) => $"RepairAction_{action.Id}_Tip";
    internal static string WhenToUseKey(RepairAction action) => $"RepairAction_{action.Id}_WhenToUse";

    // Actions without their own text share one default cautionary text.
    internal static string HeadsUpKey(RepairAction action) =>
        action.HasOwnHeadsUp ? $"RepairAction_{action.Id}_HeadsUp" : "RepairAction_DefaultHeadsUp";

    internal static string CategoryKey(RepairCategoryId id) => $"RepairCategory_{id}";
    /// <summary>
    /// Enum values interpolate as their member names, so renaming a member changes the key.
    /// </summary>
    internal static string RiskKey(RepairRiskLevel level) => $"RepairRisk_{level}";
    internal static string RuntimeKey(RepairRuntime runtime) => $"RepairRuntime_{runtime}";

    public static string Title(RepairAction action) => Loc.T(TitleKey(action));
    public static string Tip(RepairAction action) => Loc.T(TipKey(action));
    public static string WhenToUse(RepairAction action) => Loc.T(WhenToUseKey(action));
    public static string HeadsUp(RepairAction action) => Loc.T(HeadsUpKey(action));
    public static string Category(RepairCategoryId id) => Loc.T(CategoryKey(id));
    public static string Runtime(RepairRuntime runtime) => Loc.T(RuntimeKey(runtime));

    // Both languages, so typing an English term still finds a German row.
    public static string SearchText(RepairAction action, UiLanguage language)
    {
        var keys = new[]
        {
            TitleKey(action), TipKey(action), WhenToUseKey(action), HeadsUpKey(action), RiskKey(action.RiskLevel),
        };
        // The action's own Title leads. Each key then contributes the selected-language text and
        // the English text, all joined with single spaces.
        return string.Join(' ', keys.SelectMany(key => InBothLanguages(key, language)).Prepend(action.Title));
    }

    // The Review screen's labels (category chips, runtime word, remedy text) are
    // language text too, so a German query must find them as well.
    public static string SearchText(string key, UiLanguage language) =>
        string.Join(' ', InBothLanguages(key, language));

    /// <summary>
    /// The selected language comes first. Distinct drops the English copy when both are equal, as
    /// in an English UI or for an untranslated string.
    /// </summary>
    private static IEnumerable<string> InBothLanguages(string key, UiLanguage language) =>
        new[] { Loc.Get(key, language), Loc.Get(key, UiLanguage.English) }.Distinct();
}
