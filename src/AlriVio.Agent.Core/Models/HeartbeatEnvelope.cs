using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models
{
    /// <summary>
    /// The full heartbeat payload.
    /// </summary>
    public sealed class HeartbeatEnvelope
    {
        [JsonPropertyName("agentId")]    public string AgentId { get; set; } = "";
        /// <summary>
        /// This is a plain string, so a value outside the three listed is not rejected here.
        /// </summary>
        [JsonPropertyName("level")]      public string Level { get; set; } = "light"; // "light" | "full" | "detailed"
        [JsonPropertyName("capturedAt")] public string CapturedAt { get; set; } = "";

        // Informational agent version.
        [JsonPropertyName("agentVersion")] public string AgentVersion { get; set; } = "";

        /// <summary>
        /// A null section means it was not included in this heartbeat. The level decides which
        /// sections get filled.
        /// </summary>
        [JsonPropertyName("metrics")]      public MetricsPayload? Metrics { get; set; }
        [JsonPropertyName("patches")]      public PatchSummary? Patches { get; set; }
        [JsonPropertyName("security")]     public SecuritySnapshot? Security { get; set; }
        [JsonPropertyName("systemInfo")]   public SystemInfoSnapshot? SystemInfo { get; set; }
        [JsonPropertyName("topProcesses")] public List<ProcessPayload>? TopProcesses { get; set; }
        [JsonPropertyName("disks")]        public List<DiskPayload>? Disks { get; set; }
        [JsonPropertyName("battery")]      public BatteryPayload? Battery { get; set; }
        [JsonPropertyName("software")]     public List<SoftwarePayload>? Software { get; set; }

        // Structured local alert events.
        [JsonPropertyName("alerts")]       public List<AlriVio.Agent.Core.Alerts.AlertEvent>? Alerts { get; set; }
    }

    /// <summary>Self-computed metric roll-up over the last heartbeat interval.</summary>
    public sealed class MetricsPayload
    {
        /// <summary>
        /// The percentage fields are on a 0..100 scale, matching CpuPayload.UsagePercent.
        /// </summary>
        [JsonPropertyName("cpuAvgPct")]         public double CpuAvgPct { get; set; }
        [JsonPropertyName("cpuMinPct")]         public double CpuMinPct { get; set; }
        [JsonPropertyName("cpuMaxPct")]         public double CpuMaxPct { get; set; }
        /// <summary>
        /// Temperatures are in Celsius. A value of 0 can mean no sensor reading was available.
        /// </summary>
        [JsonPropertyName("cpuTempAvgC")]       public double CpuTempAvgC { get; set; }
        [JsonPropertyName("cpuTempMaxC")]       public double CpuTempMaxC { get; set; }
        [JsonPropertyName("ramAvgPct")]         public double RamAvgPct { get; set; }
        [JsonPropertyName("ramMinPct")]         public double RamMinPct { get; set; }
        [JsonPropertyName("ramMaxPct")]         public double RamMaxPct { get; set; }
        /// <summary>
        /// The byte counts are longs, because RAM and swap sizes can exceed the int range.
        /// </summary>
        [JsonPropertyName("ramUsedBytes")]      public long RamUsedBytes { get; set; }
        [JsonPropertyName("ramTotalBytes")]     public long RamTotalBytes { get; set; }
        [JsonPropertyName("ramSwapBytes")]      public long RamSwapBytes { get; set; }
        /// <summary>
        /// This is the highest usage percentage among all disks, not an average.
        /// </summary>
        [JsonPropertyName("diskUsagePctWorst")] public double DiskUsagePctWorst { get; set; }
        /// <summary>
        /// Throughput is in bytes per second. Avg and Max cover the same interval as the CPU
        /// figures.
        /// </summary>
        [JsonPropertyName("diskReadAvgBps")]    public long DiskReadAvgBps { get; set; }
        [JsonPropertyName("diskReadMaxBps")]    public long DiskReadMaxBps { get; set; }
        [JsonPropertyName("diskWriteAvgBps")]   public long DiskWriteAvgBps { get; set; }
        [JsonPropertyName("diskWriteMaxBps")]   public long DiskWriteMaxBps { get; set; }
        [JsonPropertyName("netSentAvgBps")]     public long NetSentAvgBps { get; set; }
        [JsonPropertyName("netSentMaxBps")]     public long NetSentMaxBps { get; set; }
        [JsonPropertyName("netRecvAvgBps")]     public long NetRecvAvgBps { get; set; }
        [JsonPropertyName("netRecvMaxBps")]     public long NetRecvMaxBps { get; set; }
    }

    /// <summary>
    /// Live system readings for the inventory panel.
    /// </summary>
    public sealed class SystemInfoSnapshot
    {
        /// <summary>Whole seconds since boot.</summary>
        [JsonPropertyName("uptimeSeconds")] public long UptimeSeconds { get; set; }

        /// <summary>Console/active user, or null when nobody is logged in.</summary>
        [JsonPropertyName("activeUser")] public string? ActiveUser { get; set; }

        /// <summary>CPU brand string.</summary>
        [JsonPropertyName("cpuModel")] public string CpuModel { get; set; }

        /// <summary>Logical processor count.</summary>
        [JsonPropertyName("cpuCores")] public int CpuCores { get; set; }

        /// <summary>OS name from the OS; empty when unavailable.</summary>
        [JsonPropertyName("osName")] public string OsName { get; set; } = "";

        /// <summary>OS version string; empty when unavailable.</summary>
        [JsonPropertyName("osVersion")] public string OsVersion { get; set; } = "";

        /// <summary>Last-boot instant; empty when the OS does not say.</summary>
        [JsonPropertyName("bootTime")] public string BootTime { get; set; } = "";

        /// <summary>CPU subpanel; null when not captured.</summary>
        [JsonPropertyName("cpu")] public CpuPayload? Cpu { get; set; }

        /// <summary>Per-adapter network details; null when unavailable.</summary>
        [JsonPropertyName("network")] public List<NetworkAdapterPayload>? Network { get; set; }

        /// <summary>OS disk-controller identity; null when unavailable.</summary>
        [JsonPropertyName("storageControllers")] public List<StorageControllerPayload>? StorageControllers { get; set; }
    }

    /// <summary>
    /// Live CPU topology for the device panel.
    /// </summary>
    public sealed class CpuPayload
    {
        /// <summary>
        /// Cores has no doc comment, unlike PhysicalCores and LogicalProcessors, so set all three
        /// from the same source to keep them consistent.
        /// </summary>
        [JsonPropertyName("cores")] public int Cores { get; set; }
        /// <summary>Instantaneous utilization 0..100 from the OS.</summary>
        [JsonPropertyName("usagePercent")] public double UsagePercent { get; set; }
        /// <summary>Physical processor packages.</summary>
        [JsonPropertyName("sockets")] public int Sockets { get; set; }
        /// <summary>Physical cores — zero when the OS does not say.</summary>
        [JsonPropertyName("physicalCores")] public int PhysicalCores { get; set; }
        /// <summary>Logical processors.</summary>
        [JsonPropertyName("logicalProcessors")] public int LogicalProcessors { get; set; }
        /// <summary>Current clock, MHz; null when the OS does not expose it.</summary>
        [JsonPropertyName("clockMhz")] public long? ClockMhz { get; set; }
        /// <summary>CPU brand string.</summary>
        [JsonPropertyName("model")] public string Model { get; set; } = "";
    }
}
