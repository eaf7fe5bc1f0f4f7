/*
 * Reads IPv4 default routes through WMI and uses them to pick one adapter from a caller's
 * candidates. ReadDefaultRoutes produces pairs of interface index and metric. Choose matches these
 * against each candidate's interface index, preferring the lowest metric, and otherwise falls back
 * to the first candidate with an IPv4 gateway.
 */
using System.Globalization;
using System.Management;

namespace At.Dorsazo.WinSight.Services;

/// <summary>Chooses the adapter carrying the lowest-metric IPv4 default route, falling back to one with an IPv4 gateway.</summary>
public static class NetworkAdapterSelector
{
    /// <summary>
    /// Rows whose InterfaceIndex or Metric1 is missing or not an integer are skipped. A failing
    /// query is logged and yields the routes read so far, which may be none.
    /// </summary>
    public static IReadOnlyList<DefaultRoute> ReadDefaultRoutes()
    {
        var routes = new List<DefaultRoute>();
        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher(
                "SELECT InterfaceIndex, Metric1 FROM Win32_IP4RouteTable WHERE Destination='0.0.0.0'");
            foreach (var managementObject in SystemQueryHelper.EnumerateResults(searcher))
            {
                if (int.TryParse(
                        managementObject["InterfaceIndex"]?.ToString(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var interfaceIndex) &&
                    int.TryParse(
                        managementObject["Metric1"]?.ToString(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var metric))
                {
                    routes.Add(new DefaultRoute(interfaceIndex, metric));
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warning($"IPv4 default routes unavailable: {ex.Message}");
        }
        return routes;
    }

    public static T? Choose<T>(
        IEnumerable<T> candidates,
        Func<T, int?> interfaceIndex,
        Func<T, bool> hasIPv4Gateway,
        IReadOnlyList<DefaultRoute> routes) where T : class
    {
        // Sorted by interface index with null indexes last, which fixes the order the fallback
        // searches in.
        var ordered = candidates
            .OrderBy(candidate => interfaceIndex(candidate) ?? int.MaxValue)
            .ToList();

        // Example: routes (index 12, metric 25) and (index 7, metric 35) pick the candidate with
        // index 12 when it is present. A null index never matches a route.
        foreach (var route in routes.OrderBy(route => route.Metric).ThenBy(route => route.InterfaceIndex))
        {
            var selected = ordered.FirstOrDefault(candidate => interfaceIndex(candidate) == route.InterfaceIndex);
            if (selected is not null)
                return selected;
        }

        // With no matching route, returns the lowest-indexed candidate that has an IPv4 gateway,
        // or null.
        return ordered.FirstOrDefault(hasIPv4Gateway);
    }
}
