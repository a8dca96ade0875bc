/*
 * Defines the JSON shape of a host inventory snapshot. A root object nests CPU, memory, per-disk
 * and network-adapter objects along with string lists, and each property is pinned to a camelCase
 * key. Network entries reuse the core adapter payload type through an alias. Nested objects and
 * lists start as null-forgiven nulls, so whatever fills the snapshot has to assign them before it
 * is serialized.
 */
using System.Text.Json.Serialization;
using NetworkInfo = AlriVio.Agent.Core.Models.NetworkAdapterPayload;

namespace AlriVio.Agent.Common;

public class SystemInfoData
{
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    /// <summary>
    /// Defaults to "win32", so the payload reports that platform unless a collector overwrites it.
    /// </summary>
    [JsonPropertyName("platform")] public string Platform { get; set; } = "win32";
    [JsonPropertyName("arch")] public string Arch { get; set; } = "";
    [JsonPropertyName("osVersion")] public string OsVersion { get; set; } = "";
    [JsonPropertyName("uptimeFormatted")] public string UptimeFormatted { get; set; } = "";

    /// <summary>
    /// Unlike StorageControllers below, these null-forgiven members are written as JSON null if the
    /// collector never assigns them.
    /// </summary>
    [JsonPropertyName("cpu")] public CpuInfo Cpu { get; set; } = null!;
    [JsonPropertyName("memory")] public MemoryInfo Memory { get; set; } = null!;
    [JsonPropertyName("disks")] public List<DiskInfo> Disks { get; set; } = null!;
    [JsonPropertyName("network")] public List<NetworkInfo> Network { get; set; } = null!;
    [JsonPropertyName("uptime")] public double Uptime { get; set; }
    [JsonPropertyName("serialNumber")] public string SerialNumber { get; set; } = "";
    [JsonPropertyName("modelName")] public string ModelName { get; set; } = "";
    [JsonPropertyName("agentVersion")] public string AgentVersion { get; set; } = "";
    [JsonPropertyName("lastReboot")] public string LastReboot { get; set; } = "";
    [JsonPropertyName("localUsers")] public List<string> LocalUsers { get; set; } = null!;
    [JsonPropertyName("domain")] public string Domain { get; set; } = "";
    [JsonPropertyName("dnsServers")] public List<string> DnsServers { get; set; } = null!;
    /// <summary>
    /// Nullable and skipped when null, so the storageControllers key is left out of the JSON rather
    /// than sent as null.
    /// </summary>
    [JsonPropertyName("storageControllers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<StorageControllerInfo>? StorageControllers { get; set; }
}

public class CpuInfo
{
    [JsonPropertyName("cores")] public int Cores { get; set; }
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("usagePercent")] public int UsagePercent { get; set; }
    [JsonPropertyName("loadAverage")] public double LoadAverage { get; set; }
    [JsonPropertyName("sockets")] public int Sockets { get; set; }
    [JsonPropertyName("physicalCores")] public int PhysicalCores { get; set; }
    [JsonPropertyName("logicalProcessors")] public int LogicalProcessors { get; set; }
    /// <summary>
    /// Nullable so that an unknown clock speed drops the clockMhz key instead of sending 0, unlike
    /// the other int fields in this class.
    /// </summary>
    [JsonPropertyName("clockMhz")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ClockMhz { get; set; }
}

public class MemoryInfo
{
    [JsonPropertyName("total")] public long Total { get; set; }
    [JsonPropertyName("free")] public long Free { get; set; }
    [JsonPropertyName("used")] public long Used { get; set; }
    [JsonPropertyName("usagePercent")] public int UsagePercent { get; set; }
    [JsonPropertyName("swapUsed")] public long SwapUsed { get; set; }
}

public class DiskInfo
{
    [JsonPropertyName("total")] public long Total { get; set; }
    [JsonPropertyName("used")] public long Used { get; set; }
    [JsonPropertyName("free")] public long Free { get; set; }
    [JsonPropertyName("usagePercent")] public int UsagePercent { get; set; }
    /// <summary>
    /// Each DiskInfo describes one mount point. Nothing here keeps Total, Used and Free consistent
    /// with each other, so the code that fills them must do that.
    /// </summary>
    [JsonPropertyName("mountPoint")] public string MountPoint { get; set; } = "";
    [JsonPropertyName("fsType")] public string FsType { get; set; } = "";
}
