/*
 * Plain JSON payload shapes for patch reboot messages: a prompt listing pending KBs with a defer
 * limit and optional deadline, a countdown of remaining minutes, and a request to defer by a
 * number of hours.
 */
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

public class PatchRebootPromptPayload
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("pendingKbs")]
    public List<string> PendingKbs { get; set; } = new();

    [JsonPropertyName("deferMaxHours")]
    public int DeferMaxHours { get; set; }

    [JsonPropertyName("deferDeadline")]
    public string? DeferDeadline { get; set; }
}

public class PatchRebootCountdownPayload
{
    [JsonPropertyName("remainingMinutes")]
    public int RemainingMinutes { get; set; }
}

public class PatchDeferRebootPayload
{
    [JsonPropertyName("deferHours")]
    public int DeferHours { get; set; }
}
