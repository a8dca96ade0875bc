/*
 * Holds an agent's enrollment credentials, read and written under camelCase JSON keys, and checks
 * whether the token expires within a window the caller chooses.
 */
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common;

/// <summary>
/// Enrollment credentials.
/// </summary>
public sealed class BootstrapIdentity
{
    [JsonPropertyName("agentId")]
    public required string AgentId { get; init; }

    [JsonPropertyName("tenantId")]
    public required string TenantId { get; init; }

    [JsonPropertyName("bootstrapToken")]
    public required string BootstrapToken { get; init; }

    [JsonPropertyName("expiresAt")]
    public required DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("issuedAt")]
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// Returns true when less than the threshold remains, and also when ExpiresAt has already
    /// passed, because the remaining span is then negative.
    /// </summary>
    public bool IsNearExpiry(TimeSpan threshold) =>
        (ExpiresAt - DateTimeOffset.UtcNow) < threshold;
}
