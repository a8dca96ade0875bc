using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common;

/// <summary>
/// Security posture from <see cref="Collectors.SecurityCollector"/>: firewall, antivirus, disk
/// encryption, OS licence and account hygiene. Fields a probe could not read keep these defaults.
/// </summary>
public class SecurityData
{
    [JsonPropertyName("firewallEnabled")] public bool FirewallEnabled { get; set; }
    [JsonPropertyName("defenderEnabled")] public bool DefenderEnabled { get; set; }
    /// <summary>Enabled AV products joined by ", ", "none" when none is enabled, "unknown" when the query failed.</summary>
    [JsonPropertyName("antivirusStatus")] public string AntivirusStatus { get; set; } = "unknown";
    [JsonPropertyName("avRealTimeProtection")] public bool AvRealTimeProtection { get; set; }
    [JsonPropertyName("avProductName")] public string? AvProductName { get; set; }
    [JsonPropertyName("fwStealthMode")] public bool FwStealthMode { get; set; }
    /// <summary>-1 when the signature age is unknown.</summary>
    [JsonPropertyName("defenderSignatureAgeDays")] public int DefenderSignatureAgeDays { get; set; } = -1;
    [JsonPropertyName("defenderSignatureVersion")] public string DefenderSignatureVersion { get; set; } = "";
    [JsonPropertyName("defenderEngineVersion")] public string DefenderEngineVersion { get; set; } = "";
    [JsonPropertyName("lastScanTime")] public string? LastScanTime { get; set; }
    [JsonPropertyName("encryptionEnabled")] public bool EncryptionEnabled { get; set; }
    [JsonPropertyName("encryptedVolumes")] public List<string> EncryptedVolumes { get; set; } = new();
    [JsonPropertyName("encryptionMethod")] public string? EncryptionMethod { get; set; }
    [JsonPropertyName("osLicensed")] public bool OsLicensed { get; set; }
    [JsonPropertyName("osEdition")] public string? OsEdition { get; set; }
    /// <summary>The account probes below report -1 when they could not read the value.</summary>
    [JsonPropertyName("localAdminCount")] public int LocalAdminCount { get; set; }
    [JsonPropertyName("guestAccountEnabled")] public bool GuestAccountEnabled { get; set; }
    [JsonPropertyName("autoLoginEnabled")] public bool AutoLoginEnabled { get; set; }
    [JsonPropertyName("screenLockSeconds")] public int ScreenLockSeconds { get; set; }
    [JsonPropertyName("passwordMinLength")] public int PasswordMinLength { get; set; }
}

/// <summary>
/// One installed program from the Uninstall registry keys. Declared here, above the collectors and
/// managers, so the name binds to this type ahead of the protobuf <c>Alrivio.Agent.V1.SoftwareEntry</c>.
/// </summary>
public class SoftwareEntry
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("publisher")] public string Publisher { get; set; } = "";
    /// <summary>As the registry holds it (usually yyyyMMdd).</summary>
    [JsonPropertyName("installDate")] public string InstallDate { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
}

/// <summary>A disk/RAID controller; RAID level and array state come only from a vendor CLI.</summary>
public class StorageControllerInfo
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("vendor")] public string Vendor { get; set; } = "";
    /// <summary>hw_raid, hba, ahci or unknown.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "unknown";
    [JsonPropertyName("raidLevel")] public string? RaidLevel { get; set; }
    [JsonPropertyName("arrayStatus")] public string? ArrayStatus { get; set; }
    /// <summary>wmi or vendor_cli.</summary>
    [JsonPropertyName("detailSource")] public string DetailSource { get; set; } = "wmi";
}

/// <summary>Disk health and battery, sent as the heartbeat's <c>bridge</c> block.</summary>
public class BridgeData
{
    [JsonPropertyName("disks")] public List<SmartDiskInfo> Disks { get; set; } = new();
    [JsonPropertyName("battery")] public BatteryInfo? Battery { get; set; }
}

public class SmartDiskInfo
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    /// <summary>HEALTHY, WARNING, UNHEALTHY or UNKNOWN.</summary>
    [JsonPropertyName("healthStatus")] public string HealthStatus { get; set; } = "UNKNOWN";
    [JsonPropertyName("temperatureCelsius")] public int? TemperatureCelsius { get; set; }
}

public class BatteryInfo
{
    [JsonPropertyName("percentage")] public int Percentage { get; set; }
    [JsonPropertyName("isCharging")] public bool IsCharging { get; set; }
    [JsonPropertyName("cycleCount")] public int? CycleCount { get; set; }
    /// <summary>Full-charge capacity as a percentage of design capacity.</summary>
    [JsonPropertyName("healthPercent")] public int? HealthPercent { get; set; }
    [JsonPropertyName("designCapacityMwh")] public long DesignCapacityMwh { get; set; }
    [JsonPropertyName("fullChargeCapacityMwh")] public long FullChargeCapacityMwh { get; set; }
}

/// <summary>
/// One physical disk's reliability counters for the inventory heartbeat. The strings go into
/// protobuf fields, which refuse null, so they start non-null.
/// </summary>
public class DiskReliabilityInfo
{
    public string DeviceId { get; set; } = "";
    public string MediaType { get; set; } = "UNKNOWN";
    public string SmartStatus { get; set; } = "UNKNOWN";
    public ulong PowerOnHours { get; set; }
    public uint SsdLifeUsedPct { get; set; }
    public uint ReallocatedSectors { get; set; }
}

/// <summary>One row of the top-processes list (CPU over a one-second sample, resident memory).</summary>
public class ProcessInfo
{
    [JsonPropertyName("pid")] public int Pid { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("cpuPct")] public double CpuPct { get; set; }
    [JsonPropertyName("ramBytes")] public long RamBytes { get; set; }
    /// <summary>DOMAIN\user, or "" when the owner cannot be read.</summary>
    [JsonPropertyName("user")] public string User { get; set; } = "";
}

/// <summary>
/// Light metrics of a heartbeat. Percentages are whole numbers 0-100, rates are bytes per second,
/// temperatures °C (null without a sensor). The per-NIC and per-disk lists run parallel to
/// <see cref="NicNames"/> and <see cref="DiskNamesIo"/>.
/// </summary>
public class MetricsData
{
    [JsonPropertyName("cpuUsagePercent")] public int CpuUsagePercent { get; set; }
    [JsonPropertyName("cpuMin")] public int CpuMin { get; set; }
    [JsonPropertyName("cpuMax")] public int CpuMax { get; set; }
    [JsonPropertyName("cpuTempAvg")] public int? CpuTempAvg { get; set; }
    [JsonPropertyName("cpuTempMax")] public int? CpuTempMax { get; set; }
    [JsonPropertyName("perCoreCpu")] public List<int>? PerCoreCpu { get; set; }
    [JsonPropertyName("memoryUsagePercent")] public int MemoryUsagePercent { get; set; }
    [JsonPropertyName("memoryMin")] public int MemoryMin { get; set; }
    [JsonPropertyName("memoryMax")] public int MemoryMax { get; set; }
    [JsonPropertyName("memoryUsedBytes")] public long MemoryUsedBytes { get; set; }
    [JsonPropertyName("diskWorstPct")] public int DiskWorstPct { get; set; }
    [JsonPropertyName("diskReadAvg")] public long DiskReadAvg { get; set; }
    [JsonPropertyName("diskReadMax")] public long DiskReadMax { get; set; }
    [JsonPropertyName("diskWriteAvg")] public long DiskWriteAvg { get; set; }
    [JsonPropertyName("diskWriteMax")] public long DiskWriteMax { get; set; }
    [JsonPropertyName("netSentAvg")] public long NetSentAvg { get; set; }
    [JsonPropertyName("netSentMax")] public long NetSentMax { get; set; }
    [JsonPropertyName("netRecvAvg")] public long NetRecvAvg { get; set; }
    [JsonPropertyName("netRecvMax")] public long NetRecvMax { get; set; }
    [JsonPropertyName("uptimeSeconds")] public long UptimeSeconds { get; set; }
    [JsonPropertyName("sampleCount")] public int SampleCount { get; set; }
    [JsonPropertyName("nicNames")] public List<string>? NicNames { get; set; }
    [JsonPropertyName("netSentAvgPerNic")] public List<long>? NetSentAvgPerNic { get; set; }
    [JsonPropertyName("netSentMaxPerNic")] public List<long>? NetSentMaxPerNic { get; set; }
    [JsonPropertyName("netRecvAvgPerNic")] public List<long>? NetRecvAvgPerNic { get; set; }
    [JsonPropertyName("netRecvMaxPerNic")] public List<long>? NetRecvMaxPerNic { get; set; }
    [JsonPropertyName("diskNamesIo")] public List<string>? DiskNamesIo { get; set; }
    [JsonPropertyName("diskReadAvgPerDisk")] public List<long>? DiskReadAvgPerDisk { get; set; }
    [JsonPropertyName("diskReadMaxPerDisk")] public List<long>? DiskReadMaxPerDisk { get; set; }
    [JsonPropertyName("diskWriteAvgPerDisk")] public List<long>? DiskWriteAvgPerDisk { get; set; }
    [JsonPropertyName("diskWriteMaxPerDisk")] public List<long>? DiskWriteMaxPerDisk { get; set; }
}

/// <summary>
/// Roll-up of the samples <see cref="Collectors.MetricsSampler"/> took since its last
/// <c>GetAggregated</c>; all zero (and null lists) when it took none.
/// </summary>
public class AggregatedMetrics
{
    public int CpuAvg { get; set; }
    public int CpuMin { get; set; }
    public int CpuMax { get; set; }
    public int? CpuTempAvg { get; set; }
    public int? CpuTempMax { get; set; }
    public List<int>? PerCoreCpu { get; set; }
    public int MemoryAvg { get; set; }
    public int MemoryMin { get; set; }
    public int MemoryMax { get; set; }
    public long MemoryUsedBytes { get; set; }
    public int DiskWorstPct { get; set; }
    public long DiskReadAvg { get; set; }
    public long DiskReadMax { get; set; }
    public long DiskWriteAvg { get; set; }
    public long DiskWriteMax { get; set; }
    public long NetSentAvg { get; set; }
    public long NetSentMax { get; set; }
    public long NetRecvAvg { get; set; }
    public long NetRecvMax { get; set; }
    public long UptimeSeconds { get; set; }
    public int SampleCount { get; set; }
    public List<string>? NicNames { get; set; }
    public List<long>? NetSentAvgPerNic { get; set; }
    public List<long>? NetSentMaxPerNic { get; set; }
    public List<long>? NetRecvAvgPerNic { get; set; }
    public List<long>? NetRecvMaxPerNic { get; set; }
    public List<string>? DiskNamesIo { get; set; }
    public List<long>? DiskReadAvgPerDisk { get; set; }
    public List<long>? DiskReadMaxPerDisk { get; set; }
    public List<long>? DiskWriteAvgPerDisk { get; set; }
    public List<long>? DiskWriteMaxPerDisk { get; set; }
}
