using System;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Privacy;

/// <summary>One time-bounded override of <see cref="LocalPolicyOverride"/>.</summary>
public sealed class OverrideEntry
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("setAtUtc")] public DateTime SetAtUtc { get; set; }
    /// <summary>UTC instant the override lapses and the backend policy applies again.</summary>
    [JsonPropertyName("expiresAtUtc")] public DateTime ExpiresAtUtc { get; set; }
    [JsonPropertyName("setByUser")] public string? SetByUser { get; set; }
}
