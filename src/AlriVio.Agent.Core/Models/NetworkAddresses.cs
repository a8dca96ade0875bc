using System.Text.Json.Serialization;

namespace AlriVio.Agent.Core.Models;

/// <summary>One IP address of <see cref="DeviceProfile.IpAddresses"/>, snake_case like its owner.</summary>
public sealed class IpAddress
{
    [JsonPropertyName("interface")] public string Interface { get; set; } = "";
    [JsonPropertyName("address")]   public string Address { get; set; } = "";
    [JsonPropertyName("is_ipv6")]   public bool IsIpv6 { get; set; }
}

/// <summary>One hardware address of <see cref="DeviceProfile.MacAddresses"/>.</summary>
public sealed class MacAddress
{
    [JsonPropertyName("interface")] public string Interface { get; set; } = "";
    [JsonPropertyName("address")]   public string Address { get; set; } = "";
}
