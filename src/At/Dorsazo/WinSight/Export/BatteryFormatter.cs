/*
 * Turns raw battery percent and state text into one display string, or into the no-battery text
 * when the percent is not an integer or the state reads "Not available".
 */
namespace At.Dorsazo.WinSight.Export;

public static class BatteryFormatter
{
    public const string NoBattery = "No battery detected";

    public static string Format(string? percent, string? state, bool includeState = true)
    {
        int percentValue;
        var hasPercent = int.TryParse(percent?.Trim(), out percentValue);
        var noState = string.Equals(state?.Trim(), "Not available", StringComparison.OrdinalIgnoreCase);

        if (!hasPercent || noState)
            return NoBattery;

        // For example, " 80 " and "Charging" give "80% - Charging"; the state is appended
        // untrimmed.
        var result = percent!.Trim() + "%";
        return includeState && !string.IsNullOrWhiteSpace(state)
            ? result + " - " + state
            : result;
    }
}
