namespace AlriVio.Agent.Service;

/// <summary>
/// The manager's definition of the restore job the engine runs (008 Models/RestoreJobDefinition):
/// the same property names, so the RESTORE_JOB payload written here in camelCase reads back into
/// the engine's type (case-insensitive). See the protocol block at the top of BackupManager.cs.
/// </summary>
public sealed class RestoreJobDefinition
{
    public string RestoreJobId { get; set; } = "";
    public string? DeploymentId { get; set; }
    public string ManifestJobId { get; set; } = "";
    public string StorageType { get; set; } = "local";
    /// <summary>JSON-encoded storage configuration (the plan's storageConfig object as text).</summary>
    public string? StorageConfig { get; set; }
    public string RestorePath { get; set; } = "";
    public List<string>? SelectedPaths { get; set; }
    public bool RestoreAcls { get; set; } = true;
    public bool RestoreAds { get; set; } = true;
    public bool VerifyChecksums { get; set; } = true;
    public bool VerifyOnly { get; set; }
    public string? EncryptionKey { get; set; }
    public string? ManifestEncryptionKey { get; set; }
    public bool RestoreInPlace { get; set; }
    public bool FlatRestore { get; set; }
}
