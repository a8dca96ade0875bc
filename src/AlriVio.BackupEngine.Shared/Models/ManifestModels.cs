/*
 * Plain classes for System.Text.Json that describe an image backup in its manifest: block
 * encryption and compression settings, one capture per disk with partition-table extents and
 * partitions, a boot configuration snapshot, and totals. Each property has an explicit JSON name,
 * so renaming a C# property keeps the JSON format, but editing a JsonPropertyName string changes
 * it. When a property is missing from JSON being read, it keeps its initializer value.
 */
using System.Text.Json.Serialization;

namespace AlriVio.BackupEngine.Shared.Models;

/// <summary>
/// Block-level encryption config embedded in the manifest.
/// </summary>
public sealed class ImageEncryptionHeader
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "server_managed";
    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "AES-256-GCM";
    /// <summary>Base64-encoded salt.</summary>
    [JsonPropertyName("saltBase64")]
    public string? SaltBase64 { get; set; }
    /// <summary>
    /// Defaults to true, so a header written without this field reads back as AAD-bound.
    /// </summary>
    [JsonPropertyName("aadBound")]
    public bool AadBound { get; set; } = true;
    [JsonPropertyName("blockKeyId")]
    public string BlockKeyId { get; set; } = "";
    [JsonPropertyName("wrappedBlockKey")]
    public string WrappedBlockKey { get; set; } = "";
}

public sealed class ImageCompressionHeader
{
    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "brotli";
    [JsonPropertyName("level")]
    public int Level { get; set; } = 4;
}

/// <summary>
/// DiskCapture — one per physical disk with its partition table hash + per-partition
/// extents.
/// </summary>
public sealed class DiskCapture
{
    [JsonPropertyName("diskNumber")]          public int DiskNumber { get; set; }
    [JsonPropertyName("diskGuid")]            public string DiskGuid { get; set; } = "";
    [JsonPropertyName("type")]                public string Type { get; set; } = "GPT";
    /// <summary>
    /// A manifest without sectorSize reads back as 512-byte sectors.
    /// </summary>
    [JsonPropertyName("sectorSize")]          public int SectorSize { get; set; } = 512;
    [JsonPropertyName("sizeBytes")]           public long SizeBytes { get; set; }
    [JsonPropertyName("partitionTableHash")]  public string PartitionTableHash { get; set; } = "";

    /// <summary>
    /// Both lists start empty, so a manifest without these arrays gives empty lists, not null.
    /// </summary>
    [JsonPropertyName("partitionTableExtents")]
    public List<ExtentRef> PartitionTableExtents { get; set; } = new();

    [JsonPropertyName("partitions")]
    public List<PartitionCapture> Partitions { get; set; } = new();
}

public sealed class BcdSnapshotMeta
{
    [JsonPropertyName("storeHash")]           public string StoreHash { get; set; } = "";
    /// <summary>
    /// This is a string, so any JSON it holds is stored as escaped text rather than as a nested
    /// object.
    /// </summary>
    [JsonPropertyName("entriesJson")]         public string EntriesJson { get; set; } = "";
}

/// <summary>
/// ImageStats — totals for one image backup.
/// </summary>
public sealed class ImageStats
{
    [JsonPropertyName("totalDisks")]       public int TotalDisks { get; set; }
    [JsonPropertyName("totalVolumes")]     public int TotalVolumes { get; set; }
    [JsonPropertyName("usedBytes")]        public long UsedBytes { get; set; }
    [JsonPropertyName("nominalBytes")]     public long NominalBytes { get; set; }
    [JsonPropertyName("blocksTotal")]      public int BlocksTotal { get; set; }
    [JsonPropertyName("dedupHits")]        public int DedupHits { get; set; }
    [JsonPropertyName("newBlocks")]        public int NewBlocks { get; set; }
    [JsonPropertyName("bytesUploaded")]    public long BytesUploaded { get; set; }
    [JsonPropertyName("durationSeconds")]  public int DurationSeconds { get; set; }
}
