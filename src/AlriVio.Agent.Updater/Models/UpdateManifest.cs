/*
 * Gives the JSON shape of a signed update manifest: a full installer with its URL, hash and size,
 * optional deltas from earlier versions, rollout and jitter limits, a validity window, optional
 * probation limits and the signing fields. Wire names come from the JsonPropertyName attributes,
 * so renaming a C# property does not change the format. A string field missing from the JSON stays
 * an empty string, not null, and a missing number stays zero.
 */
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Updater.Models;

public sealed class UpdateManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("variant")]
    public string Variant { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "";

    [JsonPropertyName("minDowngradeVersion")]
    public string MinDowngradeVersion { get; set; } = "";

    [JsonPropertyName("installerUrl")]
    public string InstallerUrl { get; set; } = "";

    [JsonPropertyName("installerSha256")]
    public string InstallerSha256 { get; set; } = "";

    [JsonPropertyName("installerSize")]
    public long InstallerSize { get; set; }

    /// <summary>
    /// Null when the manifest has no "deltas" key, so callers must check it before enumerating.
    /// </summary>
    [JsonPropertyName("deltas")]
    public List<UpdateManifestDelta>? Deltas { get; set; }

    [JsonPropertyName("minUpdaterVersion")]
    public string MinUpdaterVersion { get; set; } = "";

    [JsonPropertyName("rolloutPct")]
    public int RolloutPct { get; set; }

    [JsonPropertyName("maxJitterSeconds")]
    public int MaxJitterSeconds { get; set; }

    [JsonPropertyName("publishedAt")]
    public DateTime PublishedAt { get; set; }

    [JsonPropertyName("validUntil")]
    public DateTime ValidUntil { get; set; }

    /// <summary>
    /// Null when the manifest has no "probation" object. The defaults below apply only when the
    /// object is present but leaves out a field.
    /// </summary>
    [JsonPropertyName("probation")]
    public UpdateManifestProbation? Probation { get; set; }

    [JsonPropertyName("signingKeyId")]
    public string SigningKeyId { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

public sealed class UpdateManifestDelta
{
    [JsonPropertyName("fromVersion")]
    public string FromVersion { get; set; } = "";

    [JsonPropertyName("patchUrl")]
    public string PatchUrl { get; set; } = "";

    [JsonPropertyName("patchSha256")]
    public string PatchSha256 { get; set; } = "";

    [JsonPropertyName("patchSize")]
    public long PatchSize { get; set; }
}

public sealed class UpdateManifestProbation
{
    /// <summary>
    /// For example, {"probation":{}} deserializes to 300 seconds, 3 crashes and a 600-second
    /// window.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public int DurationSeconds { get; set; } = 300;

    [JsonPropertyName("maxCrashes")]
    public int MaxCrashes { get; set; } = 3;

    [JsonPropertyName("maxCrashWindowSeconds")]
    public int MaxCrashWindowSeconds { get; set; } = 600;
}
