/*
 * Defines the string identifiers that tag guard events and their sources. GuardEventTypes holds
 * snake_case event names grouped by detector family: canary, bulk, VSS, FIM, network and Defender.
 * GuardSources holds the lowercase source names, plus a system source that has no event group of
 * its own. Every member is a const string, so each value is copied into every assembly that uses
 * it when that assembly is compiled. After changing a value, those assemblies must be rebuilt, or
 * they keep comparing against the old literal.
 */
namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Guard event-type constants.
/// </summary>
public static class GuardEventTypes
{
    // ── Canary ────────────────────────────────────────────────────────
    public const string FileModified    = "file_modified";
    public const string FileRenamed     = "file_renamed";
    public const string FileDeleted     = "file_deleted";
    public const string AttributeChanged = "attribute_changed";
    /// <summary>
    /// This canary-level entropy name is a different string from the bulk group's entropy_spike, so
    /// a check for one never matches the other.
    /// </summary>
    public const string HighEntropy     = "high_entropy";
    public const string CanaryUserTouched = "canary_user_touched";

    // ── Bulk ──────────────────────────────────────────────────────────
    public const string MassRename      = "mass_rename";
    public const string MassModify      = "mass_modify";
    public const string EntropySpike    = "entropy_spike";
    public const string MassEncryption     = "mass_encryption";
    public const string ExtensionFlood     = "extension_flood";
    public const string RansomNote         = "ransom_note";
    public const string DirectorySweep     = "directory_sweep";
    /// <summary>
    /// The three slow-burn names differ only in their w10, w30 and w60 suffix. Each is its own
    /// value, so a consumer matching one of them does not match the other two.
    /// </summary>
    public const string SlowBurnW10        = "slow_burn_w10";
    public const string SlowBurnW30        = "slow_burn_w30";
    public const string SlowBurnW60        = "slow_burn_w60";

    // ── VSS ───────────────────────────────────────────────────────────
    public const string VssDeleteCommand       = "vss_delete_command";
    public const string VssAllDeleted          = "vss_all_deleted";
    public const string VssPartialDeleted      = "vss_partial_deleted";
    public const string RecoveryDisabled       = "recovery_disabled";
    public const string CriticalServiceStopped = "critical_service_stopped";
    /// <summary>
    /// This name sits in the VSS group, not the Defender group below, and its value differs from
    /// every Defender-group name.
    /// </summary>
    public const string DefenderDisabled       = "defender_disabled";
    public const string VssResize              = "vss_resize";

    // ── FIM ───────────────────────────────────────────────────────────
    public const string FimFileChanged     = "fim_file_changed";
    public const string FimRegistryChanged = "fim_registry_changed";
    public const string FimNewAutorun      = "fim_new_autorun";

    // ── Network ───────────────────────────────────────────────────────
    public const string SuspiciousOutbound   = "suspicious_outbound";
    public const string HighConnectionRate   = "high_connection_rate";
    public const string UnusualPort          = "unusual_port";
    public const string NetworkExfilAnomalous = "network_exfil_anomalous";
    public const string NetworkExfilC2Match   = "network_exfil_c2_match";
    public const string CloudSyncBonus       = "cloud_sync_bonus";

    // ── Defender ──────────────────────────────────────────────────────
    public const string DefenderRtpOff           = "defender_rtp_off";
    public const string DefenderTamperOff        = "defender_tamper_off";
    public const string DefenderEventLogCleared  = "defender_event_log_cleared";
    public const string DefenderAmsiBypass       = "defender_amsi_bypass";
    public const string DefenderExclusionAdded   = "defender_exclusion_added";
}

/// <summary>Source identifiers for guard events.</summary>
public static class GuardSources
{
    /// <summary>
    /// Each source name is the lowercase form of its group's label. None of these values equals any
    /// event-type string above, so a source and an event type cannot be confused by value.
    /// </summary>
    public const string Canary    = "canary";
    public const string Bulk      = "bulk";
    public const string Vss       = "vss";
    public const string Fim       = "fim";
    public const string Network   = "network";
    public const string Defender  = "defender";
    public const string System    = "system";
}
