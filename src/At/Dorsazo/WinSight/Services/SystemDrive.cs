/*
 * Gives the system drive in upper case with no trailing slashes, from the SystemDrive variable or
 * else the system directory's root, so " c:\ " becomes "C:".
 */
using System;
using System.IO;

namespace At.Dorsazo.WinSight.Services;

public static class SystemDrive
{
    public static string Current => Resolve(Environment.GetEnvironmentVariable("SystemDrive"));

    public static string Resolve(string? configured)
    {
        var value = configured?.Trim().TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(value))
            value = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\', '/');
        return value.ToUpperInvariant();
    }
}
