using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models;

/// <summary>One physical disk with its SMART status; temperature is null without a sensor.</summary>
public sealed class DiskPayload
{
    [JsonPropertyName("deviceId")]     public string DeviceId { get; set; } = "";
    [JsonPropertyName("model")]        public string Model { get; set; } = "";
    [JsonPropertyName("sizeBytes")]    public long SizeBytes { get; set; }
    [JsonPropertyName("smartStatus")]  public string SmartStatus { get; set; } = "";
    [JsonPropertyName("temperatureC")] public double? TemperatureC { get; set; }
}

/// <summary>One entry of the top-processes list.</summary>
public sealed class ProcessPayload
{
    [JsonPropertyName("pid")]      public int Pid { get; set; }
    [JsonPropertyName("name")]     public string Name { get; set; } = "";
    [JsonPropertyName("owner")]    public string? Owner { get; set; }
    [JsonPropertyName("rssBytes")] public long RssBytes { get; set; }
    [JsonPropertyName("cpuPct")]   public double CpuPct { get; set; }
}

/// <summary>One installed application of the inventory heartbeat.</summary>
public sealed class SoftwarePayload
{
    [JsonPropertyName("name")]      public string Name { get; set; } = "";
    [JsonPropertyName("version")]   public string? Version { get; set; }
    [JsonPropertyName("publisher")] public string? Publisher { get; set; }
    [JsonPropertyName("source")]    public string Source { get; set; } = "";
}

/// <summary>One network adapter of the system-info panel; Address is its first IP.</summary>
public sealed class NetworkAdapterPayload
{
    [JsonPropertyName("name")]        public string Name { get; set; } = "";
    [JsonPropertyName("address")]     public string Address { get; set; } = "";
    [JsonPropertyName("mac")]         public string Mac { get; set; } = "";
    [JsonPropertyName("gateway")]     public string Gateway { get; set; } = "";
    [JsonPropertyName("dhcpEnabled")] public bool DhcpEnabled { get; set; }
    [JsonPropertyName("dhcpServer")]  public string DhcpServer { get; set; } = "";
    [JsonPropertyName("subnet")]      public string Subnet { get; set; } = "";
}

/// <summary>A disk controller of the system-info panel; the agent sends the list empty.</summary>
public sealed class StorageControllerPayload
{
}

/// <summary>One pending patch of <see cref="PatchSummary.Pending"/>.</summary>
public sealed class PatchEntry
{
    [JsonPropertyName("id")]             public string Id { get; set; } = "";
    [JsonPropertyName("title")]          public string Title { get; set; } = "";
    [JsonPropertyName("severity")]       public string Severity { get; set; } = "";
    [JsonPropertyName("sizeBytes")]      public long SizeBytes { get; set; }
    [JsonPropertyName("requiresReboot")] public bool RequiresReboot { get; set; }
}

/// <summary>
/// A command carried by a heartbeat response. The agent only forwards it, so every field the
/// server sends is kept as it came.
/// </summary>
public sealed class AgentCommand
{
    [JsonExtensionData] public Dictionary<string, JsonElement> Fields { get; set; } = new();
}
