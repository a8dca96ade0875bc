using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>Service→tray: one KB of a running install or uninstall chain changed state.</summary>
public class PatchInstallProgressPayload
{
    [JsonPropertyName("currentKb")]
    public string CurrentKb { get; set; } = "";

    /// <summary>1-based position of <see cref="CurrentKb"/> in the chain.</summary>
    [JsonPropertyName("currentIndex")]
    public int CurrentIndex { get; set; }

    [JsonPropertyName("totalKbs")]
    public int TotalKbs { get; set; }

    /// <summary>installing, uninstalling, success, uninstalled, skipped or failed.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
