/*
 * Holds one canary file's record (path, size, hash, last write time, scheme version and kind)
 * under fixed JSON property names; new instances default to scheme 2 and kind "decoy".
 */
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Guards;

public class CanaryFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("lastWriteUtc")]
    public DateTime LastWriteUtc { get; set; }

    [JsonPropertyName("schemeVersion")]
    public int SchemeVersion { get; set; } = 2;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "decoy";
}
