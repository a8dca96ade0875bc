using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// One record of <see cref="GuardEventLog"/>: persisted as JSON to Constants.GuardEventLogPath and
/// sent as the heartbeat's recent_alerts. Field names are camelCase, like <see cref="ProcessTreeInfo"/>.
/// </summary>
public sealed class GuardLogEntry
{
    [JsonPropertyName("timestamp")] public DateTime Timestamp { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("eventType")] public string EventType { get; set; } = "";
    [JsonPropertyName("processName")] public string? ProcessName { get; set; }
    [JsonPropertyName("pid")] public int? Pid { get; set; }
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("action")] public string Action { get; set; } = "";
    [JsonPropertyName("affectedFile")] public string? AffectedFile { get; set; }

    [JsonPropertyName("triggeredDetectors")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? TriggeredDetectors { get; set; }

    [JsonPropertyName("topAffectedFiles")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AffectedFileInfo>? TopAffectedFiles { get; set; }

    [JsonPropertyName("processTree")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProcessTreeInfo? ProcessTree { get; set; }
}

/// <summary>A file named in an alert, with the detector that scored it.</summary>
public sealed class AffectedFileInfo
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("extension")] public string Extension { get; set; } = "";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("detector")] public string Detector { get; set; } = "";
}
