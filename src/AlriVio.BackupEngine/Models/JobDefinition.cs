namespace AlriVio.BackupEngine.Models;

/// <summary>
/// One backup run as the service hands it to the engine (JSON keys in camelCase). The manifest is
/// written as {jobId}-{generation}; <see cref="ParentJobId"/> names the manifest whose unchanged
/// entries are carried over.
/// </summary>
public sealed class JobDefinition
{
    public string JobId { get; set; } = "";
    public string PlanId { get; set; } = "";
    public string? ParentJobId { get; set; }
    public string JobType { get; set; } = "backup";
    /// <summary>file_folder, nas, database or full_image; when the job names none, the first of the plan's BackupTypes.</summary>
    public string BackupType { get => _backupType ?? BackupTypes?.FirstOrDefault() ?? "file_folder"; set => _backupType = value; }
    private string? _backupType;
    /// <summary>The plan's types, as its config lists them (backupTypes).</summary>
    public List<string>? BackupTypes { get; set; }
    /// <summary>Folders (or files) to back up.</summary>
    public List<string> SourcePaths { get; set; } = new();
    public bool CompressionEnabled { get; set; } = true;
    public string EncryptionMode { get; set; } = "server_managed";
    public string? EncryptionKeyId { get; set; }
    /// <summary>Base64 key the block key is derived from; EncryptionKey is the legacy name.</summary>
    public string? BlockEncryptionKey { get; set; }
    public string? EncryptionKey { get; set; }
    /// <summary>Base64 key for the manifest and the wrapped block key; falls back to EncryptionKey.</summary>
    public string? ManifestEncryptionKey { get; set; }
    /// <summary>The target, as in RestoreJobDefinition: a provider name and its config as JSON text.</summary>
    public string StorageType { get; set; } = "local";
    public string? StorageConfig { get; set; }
    /// <summary>database jobs: the SQL Server to dump, and the databases (all user databases when none).</summary>
    public DatabaseCredentials? DatabaseCredentials { get; set; }
    public List<string>? Databases { get; set; }
}
