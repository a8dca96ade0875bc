using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>Service → tray (BACKUP_PROGRESS), for backup and restore jobs alike.</summary>
public class BackupProgressPayload
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";

    [JsonPropertyName("percentComplete")]
    public int PercentComplete { get; set; }

    [JsonPropertyName("bytesProcessed")]
    public long BytesProcessed { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }

    [JsonPropertyName("filesProcessed")]
    public int FilesProcessed { get; set; }

    [JsonPropertyName("totalFiles")]
    public int TotalFiles { get; set; }

    [JsonPropertyName("speedMbps")]
    public double SpeedMbps { get; set; }

    [JsonPropertyName("etaSeconds")]
    public int EtaSeconds { get; set; }

    [JsonPropertyName("currentFile")]
    public string? CurrentFile { get; set; }
}

/// <summary>Service → tray (BACKUP_COMPLETED, and BACKUP_FAILED with Success false).</summary>
public class BackupCompletedPayload
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }

    [JsonPropertyName("files")]
    public int Files { get; set; }

    [JsonPropertyName("durationSeconds")]
    public int DurationSeconds { get; set; }
}

/// <summary>One file or folder of a backup snapshot.</summary>
public class BackupBrowseEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("isDirectory")]
    public bool IsDirectory { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("modified")]
    public string? Modified { get; set; }
}

/// <summary>Service → tray (BACKUP_BROWSE_RESP): the entries of the latest snapshot.</summary>
public class BackupBrowseResponse
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";

    [JsonPropertyName("entries")]
    public List<BackupBrowseEntry> Entries { get; set; } = new();
}

/// <summary>One completed backup job the user can restore from.</summary>
public class BackupSnapshotInfo
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";

    [JsonPropertyName("completedAt")]
    public string CompletedAt { get; set; } = "";

    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }
}

/// <summary>Service → tray (BACKUP_SNAPSHOTS_LIST_RESP), newest first.</summary>
public class BackupSnapshotsListResponse
{
    [JsonPropertyName("snapshots")]
    public List<BackupSnapshotInfo> Snapshots { get; set; } = new();
}

/// <summary>Tray → service (BACKUP_SNAPSHOT_MANIFEST_REQ).</summary>
public class BackupSnapshotManifestRequest
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";
}

/// <summary>Service → tray (BACKUP_SNAPSHOT_MANIFEST_RESP): the files of one snapshot.</summary>
public class BackupSnapshotManifestResponse
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = "";

    [JsonPropertyName("files")]
    public List<BackupBrowseEntry> Files { get; set; } = new();

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>Tray → service (BACKUP_RESTORE_REQ). A null TargetPath restores to the original location.</summary>
public class BackupRestoreRequest
{
    [JsonPropertyName("sourceJobId")]
    public string SourceJobId { get; set; } = "";

    [JsonPropertyName("paths")]
    public List<string> Paths { get; set; } = new();

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("keepStructure")]
    public bool KeepStructure { get; set; }
}

/// <summary>
/// Service → tray (BACKUP_RESTORE_RESP). Status is started, already_running, no_source_job or
/// failed.
/// </summary>
public class BackupRestoreResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("restoreJobId")]
    public string? RestoreJobId { get; set; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>The client's backup plan as the backup panel shows it.</summary>
public class BackupPlanInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("scheduleText")]
    public string ScheduleText { get; set; } = "";

    [JsonPropertyName("backupWindow")]
    public string BackupWindow { get; set; } = "";

    [JsonPropertyName("encryptionMode")]
    public string EncryptionMode { get; set; } = "";

    [JsonPropertyName("retentionSummary")]
    public string? RetentionSummary { get; set; }

    /// <summary>Wire codes: file_folder, full_image, database, nas.</summary>
    [JsonPropertyName("backupTypes")]
    public List<string> BackupTypes { get; set; } = new();

    [JsonPropertyName("sourcePaths")]
    public List<string> SourcePaths { get; set; } = new();

    [JsonPropertyName("excludePatterns")]
    public List<string> ExcludePatterns { get; set; } = new();

    [JsonPropertyName("storageLocation")]
    public string? StorageLocation { get; set; }

    [JsonPropertyName("storageProvider")]
    public string? StorageProvider { get; set; }
}
