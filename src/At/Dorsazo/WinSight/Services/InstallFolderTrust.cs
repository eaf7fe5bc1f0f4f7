/*
 * Decides whether the program's folder could be altered by anyone other than administrative
 * accounts, SYSTEM and the TrustedInstaller identity. Check first walks from the folder up to the
 * drive root, then, only if that walk finds AdminOnly, walks every entry beneath the folder. The
 * first UserWritable or Unverified finding ends the walk. Each object's owner and access rules are
 * reduced to yes or no by Allows, using a rights mask chosen for the kind of object. Any exception
 * is logged and becomes Unverified.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace At.Dorsazo.WinSight.Services;

public static class InstallFolderTrust
{
    /// <summary>
    /// Classifies changes allowed for principals other than administrators and
    /// SYSTEM on the folder, its children, and every parent. A non-local folder
    /// is conservatively unverified.
    /// </summary>
    public static FolderProtection Check(string folder)
    {
        var pathCheck = CheckPath(folder);
        // The content scan runs only when the path itself is AdminOnly. Otherwise the path result
        // is returned as is.
        return pathCheck == FolderProtection.AdminOnly ? CheckContent(folder) : pathCheck;
    }

    internal static FolderProtection CheckPath(string folder)
    {
        try
        {
            // The path is made absolute and its trailing separator trimmed, so the walk starts at
            // the folder itself.
            var path = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
            // A path starting with a double backslash is reported Unverified without reading any
            // permissions.
            if (path.FullName.StartsWith(@"\\", StringComparison.Ordinal))
                return FolderProtection.Unverified;
            for (var current = path; current != null; current = current.Parent)
            {
                var security = current.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
                // The folder itself is checked for any change right, including inherit-only rules.
                // Each ancestor is checked only for rights that would let someone replace what
                // lies below it, plus Delete except at the root. For example, a non-admin Allow
                // for DeleteSubdirectoriesAndFiles on the parent makes the result UserWritable.
                var allowsUpdate = current == path
                    ? AllowsNonAdminChanges(security)
                    : AllowsNonAdminReplacement(security, current.Parent == null);
                if (allowsUpdate)
                    return FolderProtection.UserWritable;
            }
            return FolderProtection.AdminOnly;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning($"Permissions of the program folder could not be checked: {exception.Message}");
            return FolderProtection.Unverified;
        }
    }

    private static FolderProtection CheckContent(string folder)
    {
        try
        {
            // Skipping no attributes means hidden and system entries are examined too. With
            // IgnoreInaccessible off, an unreadable directory throws and ends the scan as
            // Unverified.
            var options = new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = false
            };
            // An explicit stack gives a depth-first walk without recursion.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(folder));
            while (pending.TryPop(out var directory))
            {
                foreach (var entry in directory.EnumerateFileSystemInfos("*", options))
                {
                    // Links and junctions are not followed. Their target cannot be vouched for, so
                    // they end the scan as Unverified.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        return FolderProtection.Unverified;

                    if (entry is DirectoryInfo child)
                    {
                        // A subdirectory is descended into only after its own permissions pass.
                        if (AllowsNonAdminChanges(child.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)))
                            return FolderProtection.UserWritable;
                        pending.Push(child);
                    }
                    else if (AllowsNonAdminFileChanges(((FileInfo)entry).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)))
                    {
                        return FolderProtection.UserWritable;
                    }
                }
            }

            return FolderProtection.AdminOnly;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warning($"Permissions in the program folder could not be checked: {exception.Message}");
            return FolderProtection.Unverified;
        }
    }

    internal static bool AllowsNonAdminFileChanges(FileSystemSecurity security)
    {
        return Allows(security, FileMask, false);
    }

    internal static bool AllowsNonAdminChanges(FileSystemSecurity security)
    {
        return Allows(security, FolderMask, true);
    }

    internal static bool AllowsNonAdminReplacement(FileSystemSecurity security, bool isRoot)
    {
        return Allows(security, isRoot ? ParentMask : ParentMask | (int)FileSystemRights.Delete, false);
    }

    private static bool Allows(FileSystemSecurity security, int mask, bool includeInheritOnly)
    {
        // A missing owner also counts as not administrative.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !IsAdministrative(owner))
        {
            // A non-administrative owner can always rewrite the object's permissions.
            return true;
        }

        // Both explicit and inherited rules are read. Deny rules are skipped rather than
        // subtracted, so any matching Allow for a non-administrative principal decides the result.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow)
                continue;
            if (((int)rule.FileSystemRights & mask) == 0)
                continue;
            // Inherit-only rules apply only to children. They are ignored for files and ancestors,
            // but counted for the folder because they reach its contents.
            if (!includeInheritOnly && rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                continue;
            var principal = (SecurityIdentifier)rule.IdentityReference;
            // CREATOR OWNER and OWNER RIGHTS entries are not counted, since ownership was already
            // required to be administrative above.
            if (!IsAdministrative(principal)
                && !principal.IsWellKnown(WellKnownSidType.CreatorOwnerSid)
                && !principal.IsWellKnown(WellKnownSidType.WinCreatorOwnerRightsSid))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsAdministrative(SecurityIdentifier sid)
    {
        // TrustedInstaller is matched by SID equality, because it is not one of the
        // WellKnownSidType values checked here.
        return sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid)
            || sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid)
            || sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid)
            || sid.Equals(TrustedInstaller);
    }

    // Holding WRITE_DAC permits granting oneself change rights on an object
    // owned by any lower-integrity principal.
    private const int GenericAll = unchecked((int)0x1000_0000);
    private const int GenericWrite = unchecked((int)0x4000_0000);
    private const FileSystemRights TakeControlRights =
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
    private const int FolderMask = unchecked((int)0x500D_0046);   // GenericAll, GenericWrite, TakeOwnership, ChangePermissions, Delete, DeleteSubdirectoriesAndFiles, AppendData, WriteData
    private const int ParentMask = 0x100C_0040;                  // GenericAll, TakeOwnership, ChangePermissions, DeleteSubdirectoriesAndFiles
    private const int FileMask = unchecked((int)0x500D_0006);     // GenericAll, GenericWrite, TakeOwnership, ChangePermissions, Delete, AppendData, WriteData

    private static readonly SecurityIdentifier TrustedInstaller = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
}
