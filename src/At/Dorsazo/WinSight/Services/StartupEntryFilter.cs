/*
 * An entry counts as disabled when the low bit of its first byte is set, and null or empty bytes
 * mean enabled. Hidden or system files and any desktop.ini are skipped.
 */
using System;
using System.IO;

namespace At.Dorsazo.WinSight.Services;

public static class StartupEntryFilter
{
    public static bool IsDisabled(byte[]? startupApproved)
        => startupApproved is { Length: > 0 } && (startupApproved[0] & 0x01) != 0;

    public static bool IsIgnoredFile(string path, FileAttributes attributes)
        => (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
            || string.Equals(Path.GetFileName(path), "desktop.ini", StringComparison.OrdinalIgnoreCase);
}
