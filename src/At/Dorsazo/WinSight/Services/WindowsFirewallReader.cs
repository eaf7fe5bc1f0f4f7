/*
 * Decides whether Windows Firewall is effectively on: false when its service is stopped, true only
 * when the service runs and all three profiles are enabled, and null when any part cannot be read.
 * Each profile state comes from its Group Policy registry value when present, otherwise from the
 * FirewallEnabled property of a late-bound firewall policy COM object that is created once and
 * released after all profiles are read.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace At.Dorsazo.WinSight.Services;

public static class WindowsFirewallReader
{
    /// <summary>
    /// Type is passed as the profile argument to FirewallEnabled; the private profile tries two
    /// policy key names in order.
    /// </summary>
    private static readonly (int Type, string[] PolicyKeys)[] Profiles =
    [
        (1, ["DomainProfile"]),
        (2, ["PrivateProfile", "StandardProfile"]),
        (4, ["PublicProfile"]),
    ];

    public static bool? ReadEffectiveState()
        => Combine(ReadServiceRunning(), ReadProfileStates());

    public static bool? Combine(bool? serviceRunning, IReadOnlyList<bool?> profiles)
    {
        if (serviceRunning == false)
            return false;
        // A profile list of the wrong length counts as unknown, so a partial read never reports
        // the firewall as on.
        if (serviceRunning is null || profiles.Count != Profiles.Length || profiles.Any(profile => profile is null))
            return null;
        return profiles.All(profile => profile == true);
    }

    private static bool? ReadServiceRunning()
    {
        try
        {
            using var searcher = SystemQueryHelper.CreateSearcher("SELECT State FROM Win32_Service WHERE Name='mpssvc'");
            foreach (var service in SystemQueryHelper.EnumerateResults(searcher))
            {
                var state = service["State"]?.ToString();
                // Only the first result is used; no result, an empty state or Unknown gives null.
                return string.IsNullOrWhiteSpace(state) || state.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : state.Equals("Running", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception error)
        {
            DiagnosticsLog.Warning("Windows Firewall service state unavailable: " + error.Message);
        }

        return null;
    }

    // Read Group Policy first because it supersedes the local policy.
    internal static IReadOnlyList<bool?> ReadProfileStates()
    {
        object? policy = null;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            policy = policyType is null ? null : Activator.CreateInstance(policyType);
        }
        catch (Exception error)
        {
            DiagnosticsLog.Warning("Windows Firewall policy interface unavailable: " + error.Message);
        }

        try
        {
            // ToList runs the lazy Select before the finally block releases the COM object that
            // the reads share.
            return Profiles.Select(profile => ReadGroupPolicyState(profile.PolicyKeys) ?? ReadPolicyState(policy, profile.Type)).ToList();
        }
        finally
        {
            if (policy is not null && Marshal.IsComObject(policy))
                Marshal.FinalReleaseComObject(policy);
        }
    }

    private static bool? ReadPolicyState(object? policy, int profileType)
    {
        if (policy is null)
            return null;
        try
        {
            // A result that is not a bool becomes null through the as cast.
            return policy.GetType().InvokeMember(
                "FirewallEnabled",
                BindingFlags.GetProperty,
                binder: null,
                target: policy,
                args: [profileType],
                System.Globalization.CultureInfo.InvariantCulture) as bool?;
        }
        catch (Exception error)
        {
            DiagnosticsLog.Warning($"Windows Firewall state of profile {profileType} unavailable: {error.Message}");
            return null;
        }
    }

    private static bool? ReadGroupPolicyState(string[] profileKeys)
    {
        try
        {
            foreach (var profileKey in profileKeys)
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profileKey);
                // Only a DWORD value counts, with any nonzero meaning enabled; absent in every key
                // gives null, so the local policy decides.
                if (key?.GetValue("EnableFirewall") is int value)
                    return value != 0;
            }
        }
        catch (Exception error)
        {
            DiagnosticsLog.Warning("Windows Firewall Group Policy setting unavailable: " + error.Message);
        }

        return null;
    }
}
