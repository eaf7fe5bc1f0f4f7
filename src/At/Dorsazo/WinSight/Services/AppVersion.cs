/*
 * Builds a Major.Minor.Build string once from the assembly version, using 0.0.0 when absent and
 * clamping an undefined build to 0.
 */
using System;

namespace At.Dorsazo.WinSight.Services;

public static class AppVersion
{
    private static string Read()
    {
        var version = typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    public static string Current { get; } = Read();
}
