using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models;

// =============================================================================
// Inventory v2: operating-system / patching / security / battery / policy.
//
// The JSON field names are part of the wire contract with the server.
// Nullable values stand for "data not applicable on this OS".
// =============================================================================

/// <summary>
/// Pending patch summary. <c>lastScanUtc</c> is the inventory gather time.
/// </summary>
public sealed class PatchSummary
{
    [JsonPropertyName("availableCount")]
    public int AvailableCount { get; set; }

    [JsonPropertyName("criticalCount")]
    public int CriticalCount { get; set; }

    [JsonPropertyName("rebootPending")]
    public bool RebootPending { get; set; }

    /// <summary>
    /// Wire value is a plain string; nothing here parses or validates its format, so the server
    /// sees whatever the gatherer put in.
    /// </summary>
    [JsonPropertyName("lastScanUtc")]
    public string LastScanUtc { get; set; }

    /// <summary>
    /// May be null as well as empty; readers should not assume a list is always present.
    /// </summary>
    [JsonPropertyName("pending")]
    public List<PatchEntry> Pending { get; set; }
}

/// <summary>
/// Firewall / antivirus / disk-encryption snapshot.
/// The Mac-only fields <c>gatekeeperEnabled</c> / <c>sipEnabled</c> are null
/// on Windows and Linux.
/// </summary>
public sealed class SecuritySnapshot
{
    [JsonPropertyName("firewallEnabled")]
    public bool FirewallEnabled { get; set; }

    [JsonPropertyName("firewallProduct")]
    public string FirewallProduct { get; set; }

    /// <summary>
    /// Nullable like the Mac-only fields below, so null means not reported rather than stealth off.
    /// </summary>
    [JsonPropertyName("firewallStealth")]
    public bool? FirewallStealth { get; set; }

    [JsonPropertyName("antivirusInstalled")]
    public bool AntivirusInstalled { get; set; }

    [JsonPropertyName("antivirusEnabled")]
    public bool AntivirusEnabled { get; set; }

    [JsonPropertyName("antivirusUpToDate")]
    public bool AntivirusUpToDate { get; set; }

    [JsonPropertyName("antivirusProduct")]
    public string AntivirusProduct { get; set; }

    /// <summary>
    /// Null when no signature age is known; zero is a real value meaning signatures from today.
    /// </summary>
    [JsonPropertyName("signatureAgeDays")]
    public int? SignatureAgeDays { get; set; }

    [JsonPropertyName("diskEncryption")]
    public bool DiskEncryption { get; set; }

    [JsonPropertyName("gatekeeperEnabled")]
    public bool? GatekeeperEnabled { get; set; }

    [JsonPropertyName("sipEnabled")]
    public bool? SipEnabled { get; set; }

    [JsonPropertyName("rapidSecurityResponse")]
    public bool? RapidSecurityResponse { get; set; }
}

/// <summary>
/// Battery payload. <c>healthPct</c> / <c>cycleCount</c> are null when the
/// platform can't compute / expose them.
/// </summary>
public sealed class BatteryPayload
{
    /// <summary>
    /// Stays a plain double with no clamping here, so any range check belongs to the producer.
    /// </summary>
    [JsonPropertyName("chargePct")]
    public double ChargePct { get; set; }

    [JsonPropertyName("healthPct")]
    public double? HealthPct { get; set; }

    [JsonPropertyName("cycleCount")]
    public int? CycleCount { get; set; }

    [JsonPropertyName("isCharging")]
    public bool IsCharging { get; set; }
}

/// <summary>
/// Parsed heartbeat response body: the server's requested next level,
/// server-pushed commands and an optional <see cref="PolicyUpdate"/>
/// overriding the cadence defaults.
/// </summary>
public sealed class HeartbeatResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>
    /// Server's requested next level.
    /// </summary>
    [JsonPropertyName("nextLevel")]
    public string NextLevel { get; set; }

    [JsonPropertyName("commands")]
    public List<AgentCommand> Commands { get; set; }

    /// <summary>
    /// Null when the server sends no policy, distinct from a policy object whose three fields are
    /// all null.
    /// </summary>
    [JsonPropertyName("policy")]
    public PolicyUpdate Policy { get; set; }
}

/// <summary>
/// Per-machine policy push. All three fields are optional; null = no
/// change to the current cadence.
/// </summary>
public sealed class PolicyUpdate
{
    /// <summary>
    /// Seconds as pushed by the server; no lower bound is enforced in this type, so zero or
    /// negative values pass through.
    /// </summary>
    [JsonPropertyName("heartbeatLightSeconds")]
    public int? HeartbeatLightSeconds { get; set; }

    [JsonPropertyName("heartbeatFullSeconds")]
    public int? HeartbeatFullSeconds { get; set; }

    [JsonPropertyName("heartbeatInventorySeconds")]
    public int? HeartbeatInventorySeconds { get; set; }
}
