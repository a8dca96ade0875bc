using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>
/// Status data returned by the service to the UI tray app via named-pipe IPC.
/// </summary>
public class StatusPayload
{
    [JsonPropertyName("enrolled")]
    public bool Enrolled { get; set; }

    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = "";

    [JsonPropertyName("agentVersion")]
    public string AgentVersion { get; set; } = "";

    [JsonPropertyName("lastHeartbeat")]
    public string? LastHeartbeat { get; set; }

    [JsonPropertyName("securityStatus")]
    public string SecurityStatus { get; set; } = "unknown";

    [JsonPropertyName("avProduct")]
    public string AvProduct { get; set; } = "";

    /// <summary>
    /// Whole-number percentages; nothing here clamps them, so the range depends on whoever fills
    /// them in.
    /// </summary>
    [JsonPropertyName("cpuPercent")]
    public int CpuPercent { get; set; }

    [JsonPropertyName("memoryPercent")]
    public int MemoryPercent { get; set; }

    [JsonPropertyName("diskWorstPercent")]
    public int DiskWorstPercent { get; set; }

    [JsonPropertyName("avEnabled")]
    public bool AvEnabled { get; set; }

    [JsonPropertyName("firewallEnabled")]
    public bool FirewallEnabled { get; set; }

    [JsonPropertyName("pendingPatchCount")]
    public int PendingPatchCount { get; set; }

    /// <summary>
    /// May be null even when PendingPatchCount is non-zero, since the two are set independently;
    /// render from the count, not the list length.
    /// </summary>
    [JsonPropertyName("pendingPatches")]
    public List<string>? PendingPatches { get; set; }

    [JsonPropertyName("pendingReboot")]
    public bool PendingReboot { get; set; }

    [JsonPropertyName("lastBackup")]
    public string? LastBackup { get; set; }

    [JsonPropertyName("backupStatus")]
    public string BackupStatus { get; set; } = "n/a";

    // Backup UI enrichment (sent only when value is non-null).
    // Cancel button visible while these are non-null; engine version footer uses BackupEngineVersion.
    [JsonPropertyName("backupRunningJobId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackupRunningJobId { get; set; }

    [JsonPropertyName("backupNextScheduled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackupNextScheduled { get; set; }

    [JsonPropertyName("backupEngineVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackupEngineVersion { get; set; }

    [JsonPropertyName("backupDatabases")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DiscoveredDatabaseDto>? BackupDatabases { get; set; }

    [JsonPropertyName("paused")]
    public bool Paused { get; set; }

    /// <summary>
    /// Serialized as "serviceUptime" although the property says seconds; renaming the JSON key
    /// would break readers on the other side of the pipe.
    /// </summary>
    [JsonPropertyName("serviceUptime")]
    public long ServiceUptimeSeconds { get; set; }

    // v0.22.0 Agent Guard summary (always present; when the guard is not active these
    // default to Enabled=false, Status=null, EventsCount=0, LastEvent=null).
    [JsonPropertyName("guardEnabled")]
    public bool GuardEnabled { get; set; }

    /// <summary>
    /// Unlike GuardEnabled and GuardEventsCount, which are always written, this and GuardLastEvent
    /// vanish from the JSON when null.
    /// </summary>
    [JsonPropertyName("guardStatus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GuardStatus { get; set; }

    [JsonPropertyName("guardEventsCount")]
    public int GuardEventsCount { get; set; }

    [JsonPropertyName("guardLastEvent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GuardLastEvent { get; set; }
}

/// <summary>
/// One DB instance discovered on the host (v0.19.10). Sent inside StatusPayload.backupDatabases
/// so the panel UI can show "Discovered: PostgreSQL 17 on port 5433, PostgreSQL 15 on port 5432".
/// </summary>
public sealed class DiscoveredDatabaseDto
{
    [JsonPropertyName("engine")] public string Engine { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("instances")] public List<string>? Instances { get; set; }
    /// <summary>
    /// Nullable so an instance with no known port serializes as null rather than 0.
    /// </summary>
    [JsonPropertyName("port")] public int? Port { get; set; }
}
