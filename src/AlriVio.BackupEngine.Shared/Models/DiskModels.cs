using System.Text.Json.Serialization;

namespace AlriVio.BackupEngine.Shared.Models;

/// <summary>
/// One partition of a <see cref="DiskCapture"/>: byte offset and length on the disk, GPT type and
/// id GUIDs (empty on MBR), kind (esp, msr, recovery, data, os) and the volume mounted on it.
/// </summary>
public sealed class PartitionCapture
{
    [JsonPropertyName("index")]         public int Index { get; set; }
    [JsonPropertyName("offset")]        public long Offset { get; set; }
    [JsonPropertyName("length")]        public long Length { get; set; }
    [JsonPropertyName("typeGuid")]      public string TypeGuid { get; set; } = "";
    [JsonPropertyName("partitionGuid")] public string PartitionGuid { get; set; } = "";
    [JsonPropertyName("kind")]          public string Kind { get; set; } = "";
    [JsonPropertyName("driveLetter")]   public string? DriveLetter { get; set; }
    [JsonPropertyName("fileSystem")]    public string FileSystem { get; set; } = "";
    [JsonPropertyName("label")]         public string Label { get; set; } = "";
    [JsonPropertyName("clusterSize")]   public int? ClusterSize { get; set; }
    /// <summary>The partition's bytes that were read (all of it, or an NTFS volume's clusters in use).</summary>
    [JsonPropertyName("extents")]       public List<ExtentRef> Extents { get; set; } = new();
}

/// <summary>A byte range of a disk, mapped to the stored blocks that hold it, in order.</summary>
public sealed class ExtentRef
{
    [JsonPropertyName("offset")] public long Offset { get; set; }
    [JsonPropertyName("length")] public long Length { get; set; }
    [JsonPropertyName("blocks")] public List<string> Blocks { get; set; } = new();
}

/// <summary>
/// Manifest of one full_image backup: each disk with its partition table and partitions, whose
/// extents name the blocks (stored as a file backup's are) that hold their bytes.
/// </summary>
public sealed class ImageManifest
{
    [JsonPropertyName("version")]     public int Version { get; set; } = 1;
    [JsonPropertyName("jobId")]       public string JobId { get; set; } = "";
    [JsonPropertyName("backupType")]  public string BackupType { get; set; } = "full_image";
    [JsonPropertyName("timestamp")]   public string Timestamp { get; set; } = "";
    [JsonPropertyName("hostname")]    public string Hostname { get; set; } = "";
    [JsonPropertyName("disks")]       public List<DiskCapture> Disks { get; set; } = new();
    [JsonPropertyName("encryption")]  public ImageEncryptionHeader Encryption { get; set; } = new();
    [JsonPropertyName("compression")] public ImageCompressionHeader Compression { get; set; } = new();
    [JsonPropertyName("stats")]       public ImageStats Stats { get; set; } = new();
}
