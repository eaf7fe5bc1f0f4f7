/*
 * Wraps WMI queries with a default namespace and timeout, disposes results as they are enumerated,
 * and builds escaped WQL literals and event-log XPath filters.
 */
using System.Linq;
using System.Management;

namespace At.Dorsazo.WinSight.Services
{
    internal static class SystemQueryHelper
    {
        /// <summary>
        /// Used by both shorter overloads; only the three-argument overload sets a different
        /// timeout.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

        public static ManagementObjectSearcher CreateSearcher(string query) =>
            CreateSearcher(@"root\cimv2", query, DefaultTimeout);

        public static ManagementObjectSearcher CreateSearcher(string scope, string query) =>
            CreateSearcher(scope, query, DefaultTimeout);

        public static ManagementObjectSearcher CreateSearcher(string scope, string query, TimeSpan timeout)
        {
            var searcher = new ManagementObjectSearcher(scope, query);
            searcher.Options.Timeout = timeout;
            return searcher;
        }

        /// <summary>
        /// Each result is disposed as soon as the loop advances, so callers must read its
        /// properties before moving on and must not keep it.
        /// </summary>
        public static IEnumerable<ManagementBaseObject> EnumerateResults(ManagementObjectSearcher searcher)
        {
            using var collection = searcher.Get();
            foreach (ManagementBaseObject result in collection)
            {
                using (result)
                {
                    yield return result;
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped so the backslashes added for quotes
        /// stay single; O'Brien becomes O\'Brien.
        /// </summary>
        public static string EscapeWql(string value) =>
            value.Replace("\\", @"\\", StringComparison.Ordinal).Replace("'", @"\'", StringComparison.Ordinal);

        /// <summary>
        /// For 7 days and levels 1 and 2 this yields (Level=1 or Level=2) with a timediff limit of
        /// 604800000 milliseconds.
        /// </summary>
        public static string BuildEventXPath(int days, params int[] levels)
        {
            var levelClause = string.Join(" or ", levels.Select(level => $"Level={level}"));
            var millis = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            return $"*[System[({levelClause}) and TimeCreated[timediff(@SystemTime) <= {millis}]]]";
        }
    }
}
