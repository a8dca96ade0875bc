using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Alert enrichment data — what detectors fired, what files were affected, where in
/// the process tree this came from. Carried into GuardLogEntry on alert-level events.
/// </summary>
public sealed class AlertEnrichment
{
    /// <summary>
    /// Empty lists are turned into null when copied into a GuardLogEntry.
    /// </summary>
    public List<string> TriggeredDetectors { get; set; } = [];
    public List<AffectedFileInfo> TopAffectedFiles { get; set; } = [];
    public ProcessTreeInfo? ProcessTree { get; set; }
}

/// <summary>
/// Serialised with camelCase names, which fixes the on-disk field names.
/// </summary>
public sealed class ProcessTreeInfo
{
    [JsonPropertyName("parentPid")]
    public int ParentPid { get; set; }

    [JsonPropertyName("parentProc")]
    public string? ParentProc { get; set; }

    [JsonPropertyName("grandparentProc")]
    public string? GrandparentProc { get; set; }
}
