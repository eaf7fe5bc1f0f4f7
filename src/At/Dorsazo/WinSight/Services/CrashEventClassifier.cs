/*
 * Maps Windows event log entries to crash kinds, pulls the faulting process name from event
 * properties, and clusters events that describe one incident. Group walks events by time and adds
 * each to the first still-open group whose seed accepts it, otherwise starting a new group. A
 * group stops taking events once one arrives more than ten minutes after its seed. System kinds
 * join system seeds within ten minutes, while an Application Error and a .NET Runtime event for
 * the same process join within sixty seconds. A group never holds two events of one kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using At.Dorsazo.WinSight.Models;

namespace At.Dorsazo.WinSight.Services;

public sealed record CrashEventSignature(CrashEventKind Kind, DateTime Time, string? ProcessName = null);

public static class CrashEventClassifier
{
    public static readonly TimeSpan SystemCrashWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan ApplicationCrashWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Any log other than System is checked against the application rules; providers compare
    /// case-insensitively, and a known id from the wrong provider gives null.
    /// </summary>
    public static CrashEventKind? Classify(string log, string source, int eventId)
    {
        bool From(string provider) => source.Equals(provider, StringComparison.OrdinalIgnoreCase);

        if (log.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return eventId switch
            {
                41 when From("Microsoft-Windows-Kernel-Power") => CrashEventKind.KernelPower,
                6008 when From("EventLog") => CrashEventKind.UnexpectedShutdown,
                1001 when From("BugCheck") || From("Microsoft-Windows-WER-SystemErrorReporting") => CrashEventKind.BugCheck,
                _ => null
            };
        }

        return eventId switch
        {
            1000 when From("Application Error") => CrashEventKind.ApplicationError,
            1002 when From("Application Hang") => CrashEventKind.ApplicationHang,
            1026 when From(".NET Runtime") => CrashEventKind.DotNetRuntime,
            _ => null
        };
    }

    /// <summary>
    /// Error and hang events use the first property as is; .NET Runtime events take the text after
    /// the first colon of the first non-blank line, only when that line ends in .exe.
    /// </summary>
    public static string? GetProcessName(CrashEventKind kind, IReadOnlyList<string> properties)
    {
        if (properties.Count == 0)
        {
            return null;
        }

        var source = properties[0];
        if (kind == CrashEventKind.DotNetRuntime)
        {
            var firstLine = source.Split('\n').Select(text => text.Trim()).FirstOrDefault(text => text.Length > 0) ?? string.Empty;
            var colon = firstLine.IndexOf(':');
            // Example: "Application: app.exe" gives " app.exe", trimmed below to "app.exe"; a line
            // without a colon gives empty, then null.
            source = colon >= 0 && firstLine.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? firstLine[(colon + 1)..]
                : string.Empty;
        }
        else if (kind != CrashEventKind.ApplicationError && kind != CrashEventKind.ApplicationHang)
        {
            return null;
        }

        source = source.Trim();
        return source.Length == 0 ? null : source;
    }

    /// <summary>
    /// Returns positions in the input list, not copies; the stable sort keeps input order for equal
    /// times.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> Group(IReadOnlyList<CrashEventSignature> events)
    {
        var groups = new List<List<int>>();
        var activeGroups = new List<List<int>>();

        foreach (var index in Enumerable.Range(0, events.Count).OrderBy(i => events[i].Time))
        {
            var current = events[index];
            // Expiry always uses the ten-minute window, because the sixty-second application limit
            // is enforced separately in BelongsTo.
            activeGroups.RemoveAll(group => current.Time - events[group[0]].Time > SystemCrashWindow);
            var matchingGroup = activeGroups.FirstOrDefault(group => BelongsTo(events, group, current));
            if (matchingGroup == null)
            {
                var group = new List<int> { index };
                groups.Add(group);
                activeGroups.Add(group);
            }
            else
            {
                matchingGroup.Add(index);
            }
        }

        // Members are reordered by the numeric value of their kind.
        return groups.Select(group => (IReadOnlyList<int>)group.OrderBy(i => events[i].Kind).ToList()).ToList();
    }

    /// <summary>
    /// Windows are measured from the seed, not from the latest member.
    /// </summary>
    private static bool BelongsTo(IReadOnlyList<CrashEventSignature> events, IReadOnlyList<int> group, CrashEventSignature candidate)
    {
        var seed = events[group[0]];
        if (group.Any(i => events[i].Kind == candidate.Kind))
        {
            return false;
        }

        // A system event never joins a group seeded by an application event.
        if (IsSystemKind(candidate.Kind))
        {
            return IsSystemKind(seed.Kind) && candidate.Time - seed.Time <= SystemCrashWindow;
        }

        // Example: Application Error for app.exe at 10:00:00 accepts a .NET Runtime event for
        // app.exe at 10:00:45 but not at 10:01:05; a hang event or a null process name never
        // pairs.
        return IsManagedPair(seed.Kind, candidate.Kind)
            && candidate.ProcessName != null
            && string.Equals(seed.ProcessName, candidate.ProcessName, StringComparison.OrdinalIgnoreCase)
            && candidate.Time - seed.Time <= ApplicationCrashWindow;
    }

    private static bool IsSystemKind(CrashEventKind kind) => kind is CrashEventKind.BugCheck or CrashEventKind.KernelPower or CrashEventKind.UnexpectedShutdown;

    private static bool IsManagedPair(CrashEventKind first, CrashEventKind second)
        => (first == CrashEventKind.ApplicationError && second == CrashEventKind.DotNetRuntime)
            || (first == CrashEventKind.DotNetRuntime && second == CrashEventKind.ApplicationError);
}
