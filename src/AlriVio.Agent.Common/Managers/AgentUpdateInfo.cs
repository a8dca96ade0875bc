using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// An agent update offered by the control plane (heartbeat response "agentUpdate", or the
/// cmd_update payload). Every field is optional; AutoUpdateManager.CheckAndApply ignores an offer
/// without a version or download URL.
/// </summary>
public class AgentUpdateInfo
{
    [JsonPropertyName("updateId")]
    public string? UpdateId { get; set; }

    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>Release channel the update was published to; null matches any channel.</summary>
    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    /// <summary>Share of agents (0-100) the rollout has reached; null means everyone.</summary>
    [JsonPropertyName("rolloutPct")]
    public int? RolloutPct { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }
}
