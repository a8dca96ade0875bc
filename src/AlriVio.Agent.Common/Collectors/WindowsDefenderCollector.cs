/*
 * Builds a snapshot of Defender real-time protection for this machine, or logs the message and
 * returns null if anything in the outer block throws. It reads four disable flags from the
 * Defender settings key. It then asks WindowsDefenderRealtimeDetector which policy mechanism, if
 * any, manages real-time protection, and when one does, it lets values from the policy key replace
 * those flags. Finally it reads the WinDefend service start type and builds a label that names the
 * policy source or, when unmanaged, says whether real-time monitoring is disabled.
 */
using System.ServiceProcess;
using Microsoft.Win32;
using AlriVio.Agent.Common.Platform;

namespace AlriVio.Agent.Common.Collectors;

public static class WindowsDefenderCollector
{
    private const string RealtimeKeyPath = @"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection";
    private const string RealtimePolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection";

    public static WindowsDefenderRealtimeInfo? GetRealtimeState()
    {
        try
        {
            // The flags default to false, so a missing key or value is reported as the feature
            // being enabled.
            var disableRealtime = false;
            var disableBehavior = false;
            var disableOnAccess = false;
            var disableScanOnEnable = false;

            using (var key = Registry.LocalMachine.OpenSubKey(RealtimeKeyPath))
            {
                if (key is not null)
                {
                    // A missing value becomes "0" and parses to false. Only an integer exactly
                    // equal to 1 sets a flag, so 2 reads as false, and a non-numeric value fails
                    // to parse and leaves the flag false.
                    if (int.TryParse(key.GetValue("DisableRealtimeMonitoring")?.ToString() ?? "0", out var drt))
                        disableRealtime = drt == 1;
                    if (int.TryParse(key.GetValue("DisableBehaviorMonitoring")?.ToString() ?? "0", out var dbm))
                        disableBehavior = dbm == 1;
                    if (int.TryParse(key.GetValue("DisableOnAccessProtection")?.ToString() ?? "0", out var doa))
                        disableOnAccess = doa == 1;
                    if (int.TryParse(key.GetValue("DisableScanOnRealtimeEnable")?.ToString() ?? "0", out var dsr))
                        disableScanOnEnable = dsr == 1;
                }
            }

            // New platform implementations are created on each call, and the detector reads the
            // registry and Registry.pol separately from the key read above.
            var detector = new WindowsDefenderRealtimeDetector(
                new Win32RegistryAccessor(),
                new LsaDomainMembershipQuery(),
                new Win32FileSystem());
            var policy = detector.Detect();

            // Any source other than None counts as policy-managed, including ManualRegistry, which
            // is found only from values under the policy key.
            var policyManaged = policy.Source != WindowsAutoUpdatePolicySource.None;

            // When a policy source exists, the policy key values override the local ones read
            // above, but only for values present; absent ones keep the local value.
            if (policyManaged)
            {
                using var policyKey = Registry.LocalMachine.OpenSubKey(RealtimePolicyKeyPath);
                if (policyKey is not null)
                {
                    // Here an absent value maps to an empty string, which fails to parse and keeps
                    // the earlier value. A value of 0 clears a flag that was set locally.
                    if (int.TryParse(policyKey.GetValue("DisableRealtimeMonitoring")?.ToString() ?? string.Empty, out var drt))
                        disableRealtime = drt == 1;
                    if (int.TryParse(policyKey.GetValue("DisableBehaviorMonitoring")?.ToString() ?? string.Empty, out var dbm))
                        disableBehavior = dbm == 1;
                    if (int.TryParse(policyKey.GetValue("DisableOnAccessProtection")?.ToString() ?? string.Empty, out var doa))
                        disableOnAccess = doa == 1;
                    if (int.TryParse(policyKey.GetValue("DisableScanOnRealtimeEnable")?.ToString() ?? string.Empty, out var dsr))
                        disableScanOnEnable = dsr == 1;
                }
            }

            var serviceState = "Unknown";
            // Any failure while querying the service, such as the service not being installed, is
            // swallowed and the state stays "Unknown".
            try
            {
                using var sc = new ServiceController("WinDefend");
                // Start modes other than the three named ones, such as Boot or System, fall back
                // to the enum's name.
                serviceState = sc.StartType switch
                {
                    ServiceStartMode.Automatic => "Automatic",
                    ServiceStartMode.Manual => "Manual",
                    ServiceStartMode.Disabled => "Disabled",
                    _ => sc.StartType.ToString(),
                };
            }
            catch
            {
            }

            // A managed source always takes precedence in the label. For example, an MDM-managed
            // machine with DisableRealtimeMonitoring=1 is still labelled mdm_managed; only an
            // unmanaged machine reports realtime_disabled or realtime_enabled.
            var label = policy.Source switch
            {
                WindowsAutoUpdatePolicySource.DomainGpo => "domain_gpo_managed",
                WindowsAutoUpdatePolicySource.Mdm => "mdm_managed",
                WindowsAutoUpdatePolicySource.LocalGpo => "local_gpo_managed",
                WindowsAutoUpdatePolicySource.ManualRegistry => "manual_policy_managed",
                _ => disableRealtime ? "realtime_disabled" : "realtime_enabled",
            };

            return new WindowsDefenderRealtimeInfo
            {
                DisableRealtimeMonitoring = disableRealtime,
                DisableBehaviorMonitoring = disableBehavior,
                DisableOnAccessProtection = disableOnAccess,
                DisableScanOnRealtimeEnable = disableScanOnEnable,
                ServiceState = serviceState,
                PolicyManaged = policyManaged,
                PolicySource = policy.Source,
                PolicyDetails = policy.Details,
                Label = label,
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and callers get null instead of a partial
            // snapshot.
            Logger.Instance.Error($"GetRealtimeState failed: {ex.Message}");
            return null;
        }
    }
}
