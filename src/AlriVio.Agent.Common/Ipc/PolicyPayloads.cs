/*
 * JSON wire shapes for remote-access policy. They cover the server policy, whose desktop and
 * terminal modes default to "ASK" and which carries a raw schedule plus override and security
 * settings, and a local override request. The status report combines the effective mode, server
 * policy, local override and a consent preference summary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

public class EmergencyOverrideInfo
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public class SecurityConfigInfo
{
    [JsonPropertyName("allowLocalOverride")]
    public bool AllowLocalOverride { get; set; } = true;
}

/// <summary>
/// Wire format for policy delivery.
/// </summary>
public class RemoteAccessPolicyPayload
{
    [JsonPropertyName("desktopAccess")]
    public string DesktopAccess { get; set; } = "ASK";

    [JsonPropertyName("terminalAccess")]
    public string TerminalAccess { get; set; } = "ASK";

    [JsonPropertyName("scheduleConfig")]
    public JsonElement? ScheduleConfig { get; set; }

    [JsonPropertyName("emergencyOverride")]
    public EmergencyOverrideInfo? EmergencyOverride { get; set; }

    /// <summary>
    /// Both clear flags default to false when their keys are absent.
    /// </summary>
    [JsonPropertyName("clearLocalOverride")]
    public bool ClearLocalOverride { get; set; }

    [JsonPropertyName("clearConsentPreferences")]
    public bool ClearConsentPreferences { get; set; }

    [JsonPropertyName("securityConfig")]
    public SecurityConfigInfo? SecurityConfig { get; set; }
}

public class SetPolicyOverridePayload
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; set; }
}

public class ConsentPreferenceSummary
{
    [JsonPropertyName("allowedOperatorCount")]
    public int AllowedOperatorCount { get; set; }

    [JsonPropertyName("rememberedSessionTypes")]
    public List<string> RememberedSessionTypes { get; set; } = new();
}

public class PolicyStatusPayload
{
    [JsonPropertyName("effectiveMode")]
    public string EffectiveMode { get; set; } = "ASK";

    [JsonPropertyName("serverPolicy")]
    public RemoteAccessPolicyPayload? ServerPolicy { get; set; }

    [JsonPropertyName("localOverride")]
    public PolicyOverrideData? LocalOverride { get; set; }

    [JsonPropertyName("consentPreferences")]
    public ConsentPreferenceSummary? ConsentPreferences { get; set; }
}

public class PolicyOverrideClearedPayload
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null when the key is absent.
    /// </summary>
    [JsonPropertyName("forcedBy")]
    public string ForcedBy { get; set; } = "";
}
