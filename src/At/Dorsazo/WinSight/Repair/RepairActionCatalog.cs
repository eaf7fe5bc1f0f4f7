/*
 * Defines the fixed set of repair and diagnostic commands that RepairActionRunner executes,
 * grouped into categories. GetCategories builds the Diagnostics and Repairs groups on every call
 * and adds an Advanced group only in advanced mode. The SMART / Disk Life refresh is kept apart
 * from all groups as one shared static action. RepairRules.HealthFocusTitle returns the literal
 * titles "Recent installed updates" and "Recent Critical Events", so those two titles here must
 * stay equal to the strings there.
 */
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Repair;

/// <summary>
/// Holds no mutable state. Each entry's Command and Arguments are joined by
/// RepairAction.CommandLine, which is both the echoed console line and the logged line, so the text
/// written here is exactly what the user sees.
/// </summary>
public static class RepairActionCatalog
{
    /// <summary>The SMART / Disk Life panel reuses one exact, persistent visible command.</summary>
    public const RepairCategoryId SmartPanelCategory = RepairCategoryId.Diagnostics;

    /// <summary>
    /// Returns two categories when advancedMode is false and three when it is true. Entries that
    /// leave TimeoutSeconds null, such as the dism, sfc and chkdsk ones, reach RepairActionRunner
    /// with no timeout, so their bound depends only on user cancel.
    /// </summary>
    public static IReadOnlyList<RepairActionCategory> GetCategories(bool advancedMode)
    {
        // PowerShell entries call module-qualified cmdlets such as
        // Microsoft.PowerShell.Utility\Select-Object, which PowerShell resolves to that module's
        // cmdlet rather than to a same-named alias or function. Entries that only read state keep
        // the default Check risk, so IsRisky is false for them.
        var categories = new List<RepairActionCategory>
        {
            new(RepairCategoryId.Diagnostics,
            [
                new("DismCheckHealth", "DISM CheckHealth", "dism",
                    "/Online /Cleanup-Image /CheckHealth", NeedsAdmin: true, Runtime: RepairRuntime.UnderTwoMinutes),
                new("DismScanHealth", "DISM ScanHealth", "dism",
                    "/Online /Cleanup-Image /ScanHealth", NeedsAdmin: true, Runtime: RepairRuntime.TenMinutesOrLonger),
                new("DiskStatus", "Disk Status", "powershell",
                    @"-NoProfile -NonInteractive -Command ""CimCmdlets\Get-CimInstance Win32_DiskDrive | Microsoft.PowerShell.Utility\Select-Object Model,Status | Microsoft.PowerShell.Utility\Format-Table -AutoSize""",
                    TimeoutSeconds: 60),
                new("VolumeHealth", "Volume Health", "powershell",
                    @"-NoProfile -NonInteractive -Command ""Storage\Get-Volume | Microsoft.PowerShell.Utility\Select-Object DriveLetter,FileSystem,HealthStatus,SizeRemaining,Size | Microsoft.PowerShell.Utility\Format-Table -AutoSize""",
                    TimeoutSeconds: 60),
                new("PendingReboot", "Pending Reboot", "powershell",
                    @"-NoProfile -NonInteractive -Command ""$p=@(); if(Microsoft.PowerShell.Management\Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending'){$p+='CBS'}; if(Microsoft.PowerShell.Management\Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired'){$p+='Windows Update'}; if($p.Count){$p}else{'No common pending-reboot flag found'}""",
                    TimeoutSeconds: 30),
                new("RecentCriticalEvents", "Recent Critical Events", "powershell",
                    @"-NoProfile -NonInteractive -Command ""Microsoft.PowerShell.Diagnostics\Get-WinEvent -FilterHashtable @{LogName='System';Level=1,2;StartTime=(Microsoft.PowerShell.Utility\Get-Date).AddDays(-2)} -MaxEvents 40 | Microsoft.PowerShell.Utility\Select-Object TimeCreated,Id,LevelDisplayName,ProviderName,Message | Microsoft.PowerShell.Utility\Format-Table -AutoSize -Wrap""",
                    TimeoutSeconds: 120),
                new("RecentUpdates", "Recent installed updates", "powershell",
                    @"-NoProfile -NonInteractive -Command ""Microsoft.PowerShell.Management\Get-HotFix | Microsoft.PowerShell.Utility\Sort-Object InstalledOn -Descending | Microsoft.PowerShell.Utility\Select-Object InstalledOn,HotFixID,Description -First 40 | Microsoft.PowerShell.Utility\Format-Table -AutoSize""",
                    TimeoutSeconds: 120)
            ]),
            new(RepairCategoryId.Repairs,
            [
                new("SfcScan", "SFC system-file repair", "sfc", "/scannow",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Repair,
                    Runtime: RepairRuntime.TenMinutesOrLonger, HasOwnHeadsUp: true),
                new("DismRestoreHealth", "DISM RestoreHealth", "dism",
                    "/Online /Cleanup-Image /RestoreHealth", NeedsAdmin: true, RiskLevel: RepairRiskLevel.Repair,
                    Runtime: RepairRuntime.TwentyMinutesOrLonger, HasOwnHeadsUp: true),
                new("FlushDns", "Flush DNS cache", "ipconfig", "/flushdns",
                    RiskLevel: RepairRiskLevel.Repair, TimeoutSeconds: 30),
                new("RenewDhcp", "Renew DHCP lease", "ipconfig", "/renew",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Repair, TimeoutSeconds: 120, HasOwnHeadsUp: true),
                new("StoreCache", "Microsoft Store cache", "wsreset", "",
                    RiskLevel: RepairRiskLevel.Repair, TimeoutSeconds: 180, HasOwnHeadsUp: true, LaunchViaShell: true)
            ])
        };

        // The Advanced group is left out entirely rather than hidden, so callers without advanced
        // mode cannot reach these actions through this list.
        if (advancedMode)
        {
            // Category does not set risk. AnalyzeDrive, ChkdskScan and WindowsUpdateService sit in
            // the Advanced group but keep RiskLevel Check, so IsRisky is false for them, while
            // WinsockReset and TcpIpReset are Advanced and also flag MayNeedReboot. The
            // %SystemDrive% arguments are expanded by ProcessRunner.ExpandTrustedVariables only on
            // the shell launch path. For the process path, expansion is left to ProcessRunner.
            categories.Add(new RepairActionCategory(RepairCategoryId.Advanced,
            [
                new("ComponentCleanup", "Component cleanup", "dism",
                    "/Online /Cleanup-Image /StartComponentCleanup", NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced,
                    Runtime: RepairRuntime.TenMinutesOrLonger),
                new("ComponentCleanupResetBase", "Component cleanup + ResetBase", "dism",
                    "/Online /Cleanup-Image /StartComponentCleanup /ResetBase", NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced,
                    Runtime: RepairRuntime.TwentyMinutesOrLonger, HasOwnHeadsUp: true),
                new("WinsockReset", "Winsock reset", "netsh", "winsock reset",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced, MayNeedReboot: true, TimeoutSeconds: 60),
                new("TcpIpReset", "TCP/IP reset", "netsh", "int ip reset",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced, MayNeedReboot: true, TimeoutSeconds: 60),
                new("ReleaseDhcp", "Release DHCP lease", "ipconfig", "/release",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced, TimeoutSeconds: 60, HasOwnHeadsUp: true),
                new("ClearArp", "Clear ARP cache", "arp", "-d *",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced, TimeoutSeconds: 30),
                new("AnalyzeDrive", "Analyze system drive", "defrag", "%SystemDrive% /A",
                    NeedsAdmin: true, Runtime: RepairRuntime.SeveralMinutes, TimeoutSeconds: 600),
                new("ReTrimDrive", "ReTrim system drive", "defrag", "%SystemDrive% /L",
                    NeedsAdmin: true, RiskLevel: RepairRiskLevel.Advanced, Runtime: RepairRuntime.SeveralMinutes, TimeoutSeconds: 600),
                new("ChkdskScan", "CHKDSK online scan", "chkdsk", "%SystemDrive% /scan",
                    NeedsAdmin: true, Runtime: RepairRuntime.ThirtyMinutesOrLonger),
                new("WindowsUpdateService", "Windows Update service", "sc", "query wuauserv",
                    TimeoutSeconds: 30)
            ]));
        }

        // A new list is built per call, so a caller that casts and changes it does not affect
        // later calls. SmartDiskLifeRefresh is never part of it and must be run on its own.
        return categories;
    }

    /// <summary>
    /// Separate visible panel refresh. It requires elevation and does not start system repair.
    /// </summary>
    public static RepairAction SmartDiskLifeRefresh { get; } = new(
        "SmartDiskLife",
        "SMART / Disk Life",
        "powershell",
        DiskLife.ToArguments(DiskLife.PrimaryScript),
        NeedsAdmin: true,
        Runtime: RepairRuntime.UnderTwoMinutes,
        TimeoutSeconds: 120,
        HasOwnHeadsUp: true);
}
