/*
 * Holds the guard policy and moves it between a typed object and the Guard key under HKLM: Load
 * reads each value with a fallback default, ApplyServerPolicy overwrites fields from a server
 * response and persists them through Save, and GetResponseAction maps a 0-100 score to one of four
 * action strings. Load also resets thresholds stored under a different scale version and writes
 * the result straight back. ApplyAcl replaces the key's permissions so only SYSTEM can write while
 * Administrators can read. RequiresColdReload tells the caller whether a set of changed value
 * names needs a service restart.
 */
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Guard policy stored under HKLM\SOFTWARE\AlriVio\Guard; Load, Save and ApplyServerPolicy share
/// its value names, so a rename must be made in all three.
/// </summary>
public class GuardConfig
{
    /// <summary>
    /// Stored as ThresholdScaleVersion; any other stored value makes Load reset the three
    /// thresholds to their defaults.
    /// </summary>
    public const int CurrentThresholdScaleVersion = 2;

    // Agent 0-100 baseline thresholds.
    private const int DefaultThresholdMed = 25;
    private const int DefaultThresholdHigh = 50;
    private const int DefaultThresholdCrit = 75;

    private static readonly Logger Log = Logger.Instance;

    // Keys whose change REQUIRES a service restart to take effect (the watcher/BIC/
    // FileAccessMonitor/FileIntegrityMonitor read them only in their Start* methods).
    // *Enforce flags + thresholds + whitelists are read per-call → hot with NO restart.
    // Unknown key → treated HOT (fail-open; re-apply always correct).
    private static readonly HashSet<string> ColdReloadKeys = new()
    {
        "Enabled", "MonitoredFolders", "MonitorNetworkDrives",
    };

    /// <summary>
    /// False when the key or value is missing, because ReadDword falls back to 0.
    /// </summary>
    public bool Enabled { get; set; }
    public bool LearningMode { get; set; }
    /// <summary>
    /// Saved in round-trip "o" format and parsed back with DateTime.TryParse; null deletes the
    /// stored value.
    /// </summary>
    public DateTime? LearningModeExpiry { get; set; }
    public string ResponseLevelLow { get; set; } = "log";
    public string ResponseLevelMed { get; set; } = "alert";
    public string ResponseLevelHigh { get; set; } = "suspend";
    public string ResponseLevelCrit { get; set; } = "kill";
    /// <summary>
    /// Thresholds are lower bounds on a 0-100 score, tested from Crit downward in
    /// GetResponseAction.
    /// </summary>
    public int ThresholdMed { get; set; } = DefaultThresholdMed;
    public int ThresholdHigh { get; set; } = DefaultThresholdHigh;
    public int ThresholdCrit { get; set; } = DefaultThresholdCrit;
    /// <summary>
    /// A fresh object starts at the current version, but Load reads a missing value as 0, which
    /// triggers migration.
    /// </summary>
    public int ThresholdScaleVersion { get; set; } = CurrentThresholdScaleVersion;
    /// <summary>
    /// Load and ApplyServerPolicy replace this only with a non-empty list, so an empty stored or
    /// server list keeps these defaults.
    /// </summary>
    public List<string> MonitoredFolders { get; set; } = new() { "Documents", "Desktop", "Downloads" };
    public bool MonitorNetworkDrives { get; set; }
    public bool SlowBurnEnforce { get; set; }
    public bool CloudSyncEnforce { get; set; }
    public bool NetworkExfilEnforce { get; set; }
    public int SuspendTimeoutSec { get; set; } = 60;
    public int RateLimitBurst { get; set; } = 3;
    public int RateLimitSustained { get; set; } = 5;
    public int RateLimitCooldownMin { get; set; } = 5;
    public int WhitelistDays { get; set; } = 30;
    /// <summary>
    /// Unlike MonitoredFolders, ApplyServerPolicy clears both whitelists when the server sends
    /// none.
    /// </summary>
    public List<string> WhitelistProcs { get; set; } = new();
    public List<string> WhitelistIps { get; set; } = new();

    public static GuardConfig Load()
    {
        // Starts from defaults, so a missing key returns defaults, and an exception partway
        // through returns defaults mixed with the values already read.
        var config = new GuardConfig();
        try
        {
            using var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AlriVio\Guard");
            // With no key yet, defaults are returned and nothing is written, so no migration runs.
            if (rk == null) return config;

            // Flags are true only for a DWORD exactly equal to 1; a value stored as another kind
            // reads as false.
            config.Enabled = ReadDword(rk, "Enabled") == 1;
            config.LearningMode = ReadDword(rk, "LearningMode") == 1;
            if (DateTime.TryParse(rk.GetValue("LearningModeExpiry")?.ToString(), out var expiry))
                config.LearningModeExpiry = expiry;
            config.ResponseLevelLow = ReadString(rk, "ResponseLevel_Low", "log");
            config.ResponseLevelMed = ReadString(rk, "ResponseLevel_Med", "alert");
            config.ResponseLevelHigh = ReadString(rk, "ResponseLevel_High", "suspend");
            config.ResponseLevelCrit = ReadString(rk, "ResponseLevel_Crit", "kill");
            config.ThresholdMed = ReadDword(rk, "ThresholdMed", DefaultThresholdMed);
            config.ThresholdHigh = ReadDword(rk, "ThresholdHigh", DefaultThresholdHigh);
            config.ThresholdCrit = ReadDword(rk, "ThresholdCrit", DefaultThresholdCrit);
            // No default is given here: a missing version reads as 0, which differs from the
            // current version and forces migration.
            config.ThresholdScaleVersion = ReadDword(rk, "ThresholdScaleVersion");

            // Multi-string values come back as string[]; another value kind or an empty array
            // keeps the default list.
            var folders = rk.GetValue("MonitoredFolders") as string[];
            if (folders is { Length: > 0 }) config.MonitoredFolders = new List<string>(folders);
            var procs = rk.GetValue("WhitelistProcs") as string[];
            if (procs is { Length: > 0 }) config.WhitelistProcs = new List<string>(procs);
            config.SlowBurnEnforce = ReadDword(rk, "SlowBurnEnforce") == 1;
            var ips = rk.GetValue("WhitelistIps") as string[];
            if (ips is { Length: > 0 }) config.WhitelistIps = new List<string>(ips);
            config.NetworkExfilEnforce = ReadDword(rk, "NetworkExfilEnforce") == 1;
            config.CloudSyncEnforce = ReadDword(rk, "CloudSyncEnforce") == 1;
            config.MonitorNetworkDrives = ReadDword(rk, "MonitorNetworkDrives") == 1;
            config.SuspendTimeoutSec = ReadDword(rk, "SuspendTimeoutSec", 60);
            config.RateLimitBurst = ReadDword(rk, "RateLimitBurst", 3);
            config.RateLimitSustained = ReadDword(rk, "RateLimitSustained", 5);
            config.RateLimitCooldownMin = ReadDword(rk, "RateLimitCooldownMin", 5);
            config.WhitelistDays = ReadDword(rk, "WhitelistDays", 30);
            // Save catches and logs its own failures, so Load still returns the migrated values
            // even if writing them back fails.
            if (config.MigrateThresholdScaleIfNeeded())
                config.Save();
        }
        catch (Exception ex) { Log.Error("GuardConfig.Load failed: " + ex.Message); }
        return config;
    }

    internal bool MigrateThresholdScaleIfNeeded()
    {
        // Stored thresholds are never rescaled; on any mismatch, including a newer version, all
        // three are replaced by the 25/50/75 defaults.
        if (ThresholdScaleVersion == CurrentThresholdScaleVersion)
            return false;
        Log.Agent($"GuardConfig: migrating thresholds to 0-100 scale v{CurrentThresholdScaleVersion} " +
                  $"(was med={ThresholdMed}/high={ThresholdHigh}/crit={ThresholdCrit}, " +
                  $"scaleVersion={ThresholdScaleVersion})");
        ThresholdMed = DefaultThresholdMed;
        ThresholdHigh = DefaultThresholdHigh;
        ThresholdCrit = DefaultThresholdCrit;
        ThresholdScaleVersion = CurrentThresholdScaleVersion;
        // True tells Load to write the reset values back.
        return true;
    }

    public void Save()
    {
        try
        {
            // After ApplyAcl the key grants write access only to SYSTEM, so Save under another
            // account is expected to fail and be logged by the catch.
            using var rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlriVio\Guard", true);
            if (rk == null) { Log.Error("GuardConfig.Save: cannot create registry key"); return; }

            rk.SetValue("Enabled", Enabled ? 1 : 0, RegistryValueKind.DWord);
            rk.SetValue("LearningMode", LearningMode ? 1 : 0, RegistryValueKind.DWord);
            // A missing expiry deletes the value instead of writing an empty string; false
            // suppresses the exception when it is already absent.
            if (LearningModeExpiry.HasValue)
                rk.SetValue("LearningModeExpiry", LearningModeExpiry.Value.ToString("o"));
            else
                rk.DeleteValue("LearningModeExpiry", false);
            rk.SetValue("ResponseLevel_Low", ResponseLevelLow, RegistryValueKind.String);
            rk.SetValue("ResponseLevel_Med", ResponseLevelMed, RegistryValueKind.String);
            rk.SetValue("ResponseLevel_High", ResponseLevelHigh, RegistryValueKind.String);
            rk.SetValue("ResponseLevel_Crit", ResponseLevelCrit, RegistryValueKind.String);
            rk.SetValue("ThresholdMed", ThresholdMed, RegistryValueKind.DWord);
            rk.SetValue("ThresholdHigh", ThresholdHigh, RegistryValueKind.DWord);
            rk.SetValue("ThresholdCrit", ThresholdCrit, RegistryValueKind.DWord);
            rk.SetValue("ThresholdScaleVersion", ThresholdScaleVersion, RegistryValueKind.DWord);
            // Lists are written as REG_MULTI_SZ, the kind Load expects back as string[].
            rk.SetValue("MonitoredFolders", MonitoredFolders.ToArray(), RegistryValueKind.MultiString);
            rk.SetValue("WhitelistProcs", WhitelistProcs.ToArray(), RegistryValueKind.MultiString);
            rk.SetValue("SlowBurnEnforce", SlowBurnEnforce ? 1 : 0, RegistryValueKind.DWord);
            rk.SetValue("WhitelistIps", WhitelistIps.ToArray(), RegistryValueKind.MultiString);
            rk.SetValue("NetworkExfilEnforce", NetworkExfilEnforce ? 1 : 0, RegistryValueKind.DWord);
            rk.SetValue("CloudSyncEnforce", CloudSyncEnforce ? 1 : 0, RegistryValueKind.DWord);
            rk.SetValue("MonitorNetworkDrives", MonitorNetworkDrives ? 1 : 0, RegistryValueKind.DWord);
            rk.SetValue("SuspendTimeoutSec", SuspendTimeoutSec, RegistryValueKind.DWord);
            rk.SetValue("RateLimitBurst", RateLimitBurst, RegistryValueKind.DWord);
            rk.SetValue("RateLimitSustained", RateLimitSustained, RegistryValueKind.DWord);
            rk.SetValue("RateLimitCooldownMin", RateLimitCooldownMin, RegistryValueKind.DWord);
            rk.SetValue("WhitelistDays", WhitelistDays, RegistryValueKind.DWord);
            Log.Agent("GuardConfig saved to registry");
        }
        catch (Exception ex) { Log.Error("GuardConfig.Save failed: " + ex.Message); }
    }

    public void ApplyAcl()
    {
        try
        {
            // Creates the key if needed and closes the handle at once; the key is then reopened
            // requesting ChangePermissions rights explicitly.
            using (Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlriVio\Guard", true)) { }
            using var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AlriVio\Guard",
                RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ChangePermissions);
            if (rk == null) { Log.Error("GuardConfig.ApplyAcl: cannot open key even after CreateSubKey"); return; }

            var security = new System.Security.AccessControl.RegistrySecurity();
            // Marks the ACL as protected and discards inherited rules, so only the two rules added
            // below apply.
            security.SetAccessRuleProtection(true, false);
            // WRITE class on the boundary key is SYSTEM-only, NOT Administrators.
            // Admins keep ReadKey/ExecuteKey (diagnostics and registry reads)
            // but cannot CreateSubKey/SetValue/DeleteValue(Tree) — these writes
            // gate response actions, so admin write would be a local kill primitive.
            security.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.RegistryRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            // Administrators get only ReadKey and ExecuteKey; ContainerInherit carries both rules
            // onto subkeys.
            security.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.RegistryRights.ReadKey | System.Security.AccessControl.RegistryRights.ExecuteKey,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            // Replaces the key's whole access list; a failure is only logged.
            rk.SetAccessControl(security);
            Log.Agent("GuardConfig ACL applied: SYSTEM full, Admins read-only");
        }
        catch (Exception ex) { Log.Error("GuardConfig.ApplyAcl failed: " + ex.Message); }
    }

    public void ApplyServerPolicy(GuardPolicyResponse policy)
    {
        // LearningModeExpiry, RateLimitCooldownMin and WhitelistDays keep their current values;
        // every other field is taken from the policy.
        Enabled = policy.Enabled;
        LearningMode = policy.LearningMode;
        ResponseLevelLow = policy.ResponseLevelLow;
        ResponseLevelMed = policy.ResponseLevelMed;
        ResponseLevelHigh = policy.ResponseLevelHigh;
        ResponseLevelCrit = policy.ResponseLevelCrit;
        ThresholdMed = policy.ThresholdMed;
        ThresholdHigh = policy.ThresholdHigh;
        ThresholdCrit = policy.ThresholdCrit;
        // Accepted server thresholds are already 0-100 values; the agent NEVER
        // rescales them. Stamping the current scale version after an explicit
        // server action prevents a later restart migration from overriding it.
        ThresholdScaleVersion = CurrentThresholdScaleVersion;
        // A null or empty folder list from the server keeps the current folders instead of
        // clearing them.
        if (policy.MonitoredFolders is { Count: > 0 }) MonitoredFolders = new List<string>(policy.MonitoredFolders);
        MonitorNetworkDrives = policy.MonitorNetworkDrives;
        SuspendTimeoutSec = policy.SuspendTimeoutSec;
        RateLimitBurst = policy.RateLimitBurst;
        RateLimitSustained = policy.RateLimitSustained;
        // A missing CustomWhitelist or an empty list clears the local process whitelist.
        WhitelistProcs = policy.CustomWhitelist?.Procs is { Count: > 0 } ? new List<string>(policy.CustomWhitelist.Procs) : new List<string>();
        SlowBurnEnforce = policy.SlowBurnEnforce;
        WhitelistIps = policy.CustomWhitelist?.Ips is { Count: > 0 } ? new List<string>(policy.CustomWhitelist.Ips) : new List<string>();
        NetworkExfilEnforce = policy.NetworkExfilEnforce;
        CloudSyncEnforce = policy.CloudSyncEnforce;
        // Persisted before returning, so a later Load sees the policy together with the stamped
        // scale version.
        Save();
        Log.Agent("GuardConfig: server policy applied");
    }

    // True when any changed key is one a RUNNING watcher/FAM/FIM reads only at Start*
    // (needs restart). Used to pick HOT (sync config) vs
    // COLD (persist + restart). Unknown key ⇒ HOT (re-apply is always correct).
    public static bool RequiresColdReload(IEnumerable<string> changedKeys)
        => changedKeys.Any(ColdReloadKeys.Contains);

    /// <summary>
    /// Tested from the highest threshold down, so the highest band reached wins: with 25/50/75, a
    /// score of 50 returns ResponseLevelHigh and 24 returns ResponseLevelLow.
    /// </summary>
    public string GetResponseAction(int score)
    {
        if (score >= ThresholdCrit) return ResponseLevelCrit;
        if (score >= ThresholdHigh) return ResponseLevelHigh;
        if (score >= ThresholdMed) return ResponseLevelMed;
        return ResponseLevelLow;
    }

    private static int ReadDword(RegistryKey key, string name, int defaultValue = 0)
    {
        // Only REG_DWORD values box as int; a missing value or any other kind gives the default.
        return key.GetValue(name) is int v ? v : defaultValue;
    }

    private static string ReadString(RegistryKey key, string name, string defaultValue = "")
    {
        // Any value that is present is converted with ToString, so a non-string kind yields its
        // text form instead of the default.
        return key.GetValue(name)?.ToString() ?? defaultValue;
    }
}
