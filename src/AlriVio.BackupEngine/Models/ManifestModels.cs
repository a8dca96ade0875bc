using System.Text.Json.Serialization;

namespace AlriVio.BackupEngine.Models;

// One JSON layout (camelCase names) for the manifest, written through ManifestModel by
// ManifestBuilder and read back through ManifestDocument by RestoreJob and --list-files-stdin.

/// <summary>Manifest of one backup generation (version 2).</summary>
public sealed class ManifestModel
{
    [JsonPropertyName("version")]     public int Version { get; set; }
    [JsonPropertyName("jobId")]       public string JobId { get; set; } = "";
    [JsonPropertyName("jobType")]     public string JobType { get; set; } = "";
    [JsonPropertyName("backupType")]  public string BackupType { get; set; } = "";
    [JsonPropertyName("timestamp")]   public string Timestamp { get; set; } = "";
    [JsonPropertyName("parentJobId")] public string? ParentJobId { get; set; }
    [JsonPropertyName("device")]      public ManifestDevice? Device { get; set; }
    [JsonPropertyName("stats")]       public ManifestStats? Stats { get; set; }
    [JsonPropertyName("entries")]     public List<ManifestEntry> Entries { get; set; } = new();
    [JsonPropertyName("encryption")]  public ManifestEncryption? Encryption { get; set; }
    [JsonPropertyName("compression")] public ManifestCompression? Compression { get; set; }
    [JsonPropertyName("usnJournalId")] public string? UsnJournalId { get; set; }
    [JsonPropertyName("usnLastUsn")]  public long? UsnLastUsn { get; set; }
}

/// <summary>
/// One file. Blocks are the main stream's block hashes in file order; Attributes is the
/// FileAttributes value in hex; Modified is the UTC write time in round-trip ("O") form.
/// </summary>
public sealed class ManifestEntry
{
    [JsonPropertyName("path")]       public string Path { get; set; } = "";
    [JsonPropertyName("size")]       public long Size { get; set; }
    [JsonPropertyName("modified")]   public string Modified { get; set; } = "";
    [JsonPropertyName("attributes")] public string Attributes { get; set; } = "";
    [JsonPropertyName("acl")]        public string? Acl { get; set; }
    [JsonPropertyName("blocks")]     public List<string> Blocks { get; set; } = new();
    [JsonPropertyName("ads")]        public List<ManifestAds>? Ads { get; set; }
    [JsonPropertyName("sparse")]     public bool Sparse { get; set; }
    [JsonPropertyName("efs")]        public bool Efs { get; set; }
    [JsonPropertyName("status")]     public string Status { get; set; } = "ok";
    [JsonPropertyName("hashFull")]   public string? HashFull { get; set; }
}

/// <summary>An alternate data stream; Name keeps its leading ':' (":name:$DATA").</summary>
public sealed class ManifestAds
{
    [JsonPropertyName("name")]   public string Name { get; set; } = "";
    [JsonPropertyName("blocks")] public List<string> Blocks { get; set; } = new();
}

public sealed class ManifestDevice
{
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    [JsonPropertyName("os")]       public string Os { get; set; } = "";
}

/// <summary>
/// WrappedBlockKey is the block key AES-GCM-encrypted under the manifest key (nonce‖tag‖ciphertext,
/// no AAD), hex; AadBound says each block was encrypted with its hash as AAD.
/// </summary>
public sealed class ManifestEncryption
{
    [JsonPropertyName("mode")]            public string Mode { get; set; } = "";
    [JsonPropertyName("keyId")]           public string? KeyId { get; set; }
    [JsonPropertyName("algorithm")]       public string Algorithm { get; set; } = "";
    [JsonPropertyName("aadBound")]        public bool AadBound { get; set; }
    [JsonPropertyName("blockKeyId")]      public string? BlockKeyId { get; set; }
    [JsonPropertyName("wrappedBlockKey")] public string? WrappedBlockKey { get; set; }
}

public sealed class ManifestCompression
{
    [JsonPropertyName("algorithm")]        public string Algorithm { get; set; } = "";
    [JsonPropertyName("level")]            public int Level { get; set; }
    [JsonPropertyName("compressedHashes")] public List<string>? CompressedHashes { get; set; }
}

public sealed class ManifestStats
{
    [JsonPropertyName("totalFiles")]      public int TotalFiles { get; set; }
    [JsonPropertyName("totalBytes")]      public long TotalBytes { get; set; }
    [JsonPropertyName("filesFailed")]     public int FilesFailed { get; set; }
    [JsonPropertyName("blocksTotal")]     public long BlocksTotal { get; set; }
    [JsonPropertyName("dedupHits")]       public long DedupHits { get; set; }
    [JsonPropertyName("newBlocks")]       public long NewBlocks { get; set; }
    [JsonPropertyName("bytesUploaded")]   public long BytesUploaded { get; set; }
    [JsonPropertyName("durationSeconds")] public int DurationSeconds { get; set; }
}

/// <summary>Restore view of a manifest: the entries and the encryption header.</summary>
public sealed class ManifestDocument
{
    [JsonPropertyName("entries")]    public List<ManifestRestoreEntry> Entries { get; set; } = new();
    [JsonPropertyName("encryption")] public ManifestEncryption? Encryption { get; set; }
}

public sealed class ManifestRestoreEntry
{
    [JsonPropertyName("path")]       public string Path { get; set; } = "";
    [JsonPropertyName("size")]       public long Size { get; set; }
    [JsonPropertyName("modified")]   public string? Modified { get; set; }
    [JsonPropertyName("attributes")] public string? Attributes { get; set; }
    [JsonPropertyName("acl")]        public string? Acl { get; set; }
    [JsonPropertyName("blocks")]     public List<string> Blocks { get; set; } = new();
    [JsonPropertyName("ads")]        public List<ManifestRestoreAds>? Ads { get; set; }
    [JsonPropertyName("sparse")]     public bool Sparse { get; set; }
    [JsonPropertyName("efs")]        public bool Efs { get; set; }
    [JsonPropertyName("hashFull")]   public string? HashFull { get; set; }
}

public sealed class ManifestRestoreAds
{
    [JsonPropertyName("name")]   public string Name { get; set; } = "";
    [JsonPropertyName("blocks")] public List<string> Blocks { get; set; } = new();
}
