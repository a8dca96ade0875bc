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
}

/// <summary>A byte range of a disk, mapped to the stored blocks that hold it.</summary>
public sealed class ExtentRef
{
}
