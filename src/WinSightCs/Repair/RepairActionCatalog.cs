/*
 * Supplies the fixed set of Windows maintenance commands the repair screen can offer, grouped into
 * ordered categories. GetCategories builds the groups anew on every call and appends a third group
 * only when advanced mode is requested. SmartDiskLifeRefresh is a single action held outside every
 * group. Each action pairs an executable name and argument string with display text, a risk level
 * and an optional timeout. Nothing here starts a process, so whatever runs an action receives
 * these values exactly as written.
 */
using System.Collections.Generic;

namespace WinSightCs.Repair;

/// <summary>
/// Its only stored state is the one static action. The category lists are rebuilt on each call, so
/// results from separate calls are not the same instances.
/// </summary>
public static class RepairActionCatalog
{
    /// <summary>
    /// Returns the diagnose and repair groups, followed by the advanced group when advancedMode is
    /// true. With false it yields 2 categories holding 6 + 5 = 11 actions; with true it yields 3
    /// categories holding 6 + 5 + 11 = 22 actions. The numbered labels ("1.", "2.", "3.") match
    /// list position, so inserting or reordering groups means renumbering the labels too.
    /// </summary>
    public static IReadOnlyList<RepairActionCategory> GetCategories(bool advancedMode)
    {
        // Actions that omit DefaultTimeoutSeconds fall back to the default declared on
        // RepairAction. In the command strings, a doubled backslash becomes one backslash in the
        // registry paths, and an escaped double quote delimits the PowerShell -Command text, with
        // single quotes inside it. Changing that quoting changes what PowerShell receives. The
        // Pending Reboot script collects a label for each of its two registry keys that exists and
        // prints them, or a fallback sentence when neither exists. Recent Critical Events keeps
        // System log levels 1 and 2 from the last two days, capped at 40 events.
        var categories = new List<RepairActionCategory>
        {
            new("diagnostics", "1. Diagnose (read-only)", new[]
            {
                new RepairAction("DISM CheckHealth", "Checks whether Windows already marked the component store as corrupted.", "dism", "/Online /Cleanup-Image /CheckHealth", true, RepairRiskLevel.Check, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Start here when Windows Update or system components behave unexpectedly.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("DISM ScanHealth", "Performs a deeper component-store scan without repairing it.", "dism", "/Online /Cleanup-Image /ScanHealth", true, RepairRiskLevel.Check, EstimatedDurationText: "May take 10 minutes or longer", BestFor: "Use after CheckHealth reports a problem or when corruption is suspected.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Disk Status", "Shows disk models and basic status from Windows CIM.", "powershell", "-NoProfile -NonInteractive -Command \"Get-CimInstance Win32_DiskDrive | Select-Object Model,Status | Format-Table -AutoSize\"", false, RepairRiskLevel.Check, DefaultTimeoutSeconds: 60, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use for a quick, non-destructive disk overview.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Volume Health", "Shows file-system health and free space for all volumes.", "powershell", "-NoProfile -NonInteractive -Command \"Get-Volume | Select-Object DriveLetter,FileSystem,HealthStatus,SizeRemaining,Size | Format-Table -AutoSize\"", false, RepairRiskLevel.Check, DefaultTimeoutSeconds: 60, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use to identify unhealthy or nearly full volumes.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Pending Reboot", "Checks the common Windows pending-reboot flags.", "powershell", "-NoProfile -NonInteractive -Command \"$p=@(); if(Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending'){$p+='CBS'}; if(Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired'){$p+='Windows Update'}; if($p.Count){$p}else{'No common pending-reboot flag found'}\"", false, RepairRiskLevel.Check, DefaultTimeoutSeconds: 30, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use before starting repairs or installing updates.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Recent Critical Events", "Shows recent critical and error events from the System log.", "powershell", "-NoProfile -NonInteractive -Command \"Get-WinEvent -FilterHashtable @{LogName='System';Level=1,2;StartTime=(Get-Date).AddDays(-2)} -MaxEvents 40 | Select-Object TimeCreated,Id,LevelDisplayName,ProviderName,Message | Format-Table -AutoSize -Wrap\"", false, RepairRiskLevel.Check, DefaultTimeoutSeconds: 120, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use to collect evidence before changing the system.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."
                ),
            }),
            new("repairs", "2. Repair", new[]
            {
                new RepairAction("SFC system-file repair", "Scans and repairs protected Windows files.", "sfc", "/scannow", true, RepairRiskLevel.Repair, EstimatedDurationText: "May take 10 minutes or longer", BestFor: "Use when protected system files may be damaged.", Safety: "Do not power off the device while the scan is running."),
                new RepairAction("DISM RestoreHealth", "Repairs the Windows component store using configured repair sources.", "dism", "/Online /Cleanup-Image /RestoreHealth", true, RepairRiskLevel.Repair, EstimatedDurationText: "May take 20 minutes or longer", BestFor: "Use when DISM reports component-store corruption.", Safety: "Keep the device online and powered. The progress percentage can pause for a long time."),
                new RepairAction("Flush DNS cache", "Clears the local DNS resolver cache.", "ipconfig", "/flushdns", false, RepairRiskLevel.Repair, DefaultTimeoutSeconds: 30, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use for stale DNS results after a DNS or server change.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Renew DHCP lease", "Requests a fresh DHCP lease.", "ipconfig", "/renew", false, RepairRiskLevel.Repair, DefaultTimeoutSeconds: 120, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use when the current DHCP configuration is stale.", Safety: "The network can disconnect briefly."),
                new RepairAction("Microsoft Store cache", "Runs the supported Microsoft Store cache reset utility.", "wsreset", "", false, RepairRiskLevel.Repair, DefaultTimeoutSeconds: 180, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use when Store downloads or updates are stuck.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
            })
        };

        // The advanced group is appended after the other two, so it can only ever be the third
        // entry. Without advanced mode, none of its actions can be reached through this method.
        if (advancedMode)
        {
            // Group membership does not set risk. Four actions here (drive analysis, CHKDSK scan,
            // update-service query and installed-updates list) are tagged RepairRiskLevel.Check,
            // so filtering by risk must read each action's level, not the category id. The two
            // netsh actions pass two extra positional values after the risk level (true and 60)
            // instead of named arguments, so reordering RepairAction's parameters affects those
            // two calls. The defrag and chkdsk arguments carry %SystemDrive% as literal text,
            // which this catalog does not expand.
            categories.Add(new RepairActionCategory("advanced", "3. Advanced", new[]
            {
                new RepairAction("Component cleanup", "Removes superseded Windows component versions.", "dism", "/Online /Cleanup-Image /StartComponentCleanup", true, RepairRiskLevel.Advanced, EstimatedDurationText: "May take 10 minutes or longer", BestFor: "Use after successful updates when component-store cleanup is needed.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Component cleanup + ResetBase", "Removes superseded components and makes installed update packages permanent.", "dism", "/Online /Cleanup-Image /StartComponentCleanup /ResetBase", true, RepairRiskLevel.Advanced, EstimatedDurationText: "May take 20 minutes or longer", BestFor: "Use only after backups and when rollback of existing updates is no longer required.", Safety: "Existing update packages cannot be uninstalled after this operation."),
                new RepairAction("Winsock reset", "Resets the Winsock catalog.", "netsh", "winsock reset", true, RepairRiskLevel.Advanced, true, 60, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use for persistent network-stack problems after VPN, proxy or security software changes.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("TCP/IP reset", "Resets the TCP/IP stack.", "netsh", "int ip reset", true, RepairRiskLevel.Advanced, true, 60, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use only for persistent TCP/IP configuration problems.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Release DHCP lease", "Releases the active DHCP lease.", "ipconfig", "/release", false, RepairRiskLevel.Advanced, DefaultTimeoutSeconds: 60, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use immediately before requesting a new lease.", Safety: "This disconnects the network until a new lease is obtained."),
                new RepairAction("Clear ARP cache", "Clears dynamic ARP cache entries.", "arp", "-d *", true, RepairRiskLevel.Advanced, DefaultTimeoutSeconds: 30, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use for confirmed stale neighbor-cache problems.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Analyze system drive", "Analyzes fragmentation without changing files.", "defrag", "%SystemDrive% /A", true, RepairRiskLevel.Check, DefaultTimeoutSeconds: 600, EstimatedDurationText: "May take several minutes", BestFor: "Use to inspect the actual Windows system drive.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("ReTrim system drive", "Sends TRIM hints for free space on the Windows system drive.", "defrag", "%SystemDrive% /L", true, RepairRiskLevel.Advanced, DefaultTimeoutSeconds: 600, EstimatedDurationText: "May take several minutes", BestFor: "Use for an SSD when Windows optimization is not running normally.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("CHKDSK online scan", "Runs an online file-system scan without scheduling an offline repair.", "chkdsk", "%SystemDrive% /scan", true, RepairRiskLevel.Check, EstimatedDurationText: "May take 30 minutes or longer", BestFor: "Use to confirm suspected NTFS errors.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Windows Update service", "Displays the Windows Update service state.", "sc", "query wuauserv", false, RepairRiskLevel.Check, DefaultTimeoutSeconds: 30, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use when update checks are stuck.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."),
                new RepairAction("Recent installed updates", "Lists the latest hotfix entries reported by Windows.", "powershell", "-NoProfile -NonInteractive -Command \"Get-HotFix | Sort-Object InstalledOn -Descending | Select-Object InstalledOn,HotFixID,Description -First 40 | Format-Table -AutoSize\"", false, RepairRiskLevel.Check, DefaultTimeoutSeconds: 120, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use as a quick view; this list is not a complete Windows Update history.", Safety: "Safe to run locally. Read the output in Console Log to decide next steps."
                ),
            }));
        }

        // A new list is returned per call, exposed to callers only through the read-only
        // interface.
        return categories;
    }

    /// <summary>
    /// Created once when the class is first initialised and then shared by every reader. It belongs
    /// to no category, so GetCategories never returns it in either mode; callers must reach it
    /// through this property.
    /// </summary>
    public static RepairAction SmartDiskLifeRefresh { get; } = new("SMART / Disk Life", "Reads the storage health information exposed by Windows.", "powershell", "-NoProfile -NonInteractive -Command \"Get-PhysicalDisk | Get-StorageReliabilityCounter\"", true, RepairRiskLevel.Check, DefaultTimeoutSeconds: 120, EstimatedDurationText: "Usually under 2 minutes", BestFor: "Use this to inspect SSD/NVMe wear information when the controller exposes it.", Safety: "Missing life data does not automatically mean that a disk is unhealthy.");
}
