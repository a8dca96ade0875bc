using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common;

/// <summary>
/// The server's guard policy (the "guardPolicy" object of the heartbeat response and of
/// cmd_config_push), read case-sensitively in camelCase like the payloads beside it. Keys the
/// server leaves out keep the agent's defaults (<see cref="Guards.GuardConfig"/>).
/// </summary>
public class GuardPolicyResponse
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("learningMode")] public bool LearningMode { get; set; }
    [JsonPropertyName("responseLevelLow")] public string ResponseLevelLow { get; set; } = "log";
    [JsonPropertyName("responseLevelMed")] public string ResponseLevelMed { get; set; } = "alert";
    [JsonPropertyName("responseLevelHigh")] public string ResponseLevelHigh { get; set; } = "suspend";
    [JsonPropertyName("responseLevelCrit")] public string ResponseLevelCrit { get; set; } = "kill";
    [JsonPropertyName("thresholdMed")] public int ThresholdMed { get; set; } = 25;
    [JsonPropertyName("thresholdHigh")] public int ThresholdHigh { get; set; } = 50;
    [JsonPropertyName("thresholdCrit")] public int ThresholdCrit { get; set; } = 75;
    [JsonPropertyName("monitoredFolders")] public List<string>? MonitoredFolders { get; set; }
    [JsonPropertyName("monitorNetworkDrives")] public bool MonitorNetworkDrives { get; set; }
    [JsonPropertyName("suspendTimeoutSec")] public int SuspendTimeoutSec { get; set; } = 60;
    [JsonPropertyName("rateLimitBurst")] public int RateLimitBurst { get; set; } = 3;
    [JsonPropertyName("rateLimitSustained")] public int RateLimitSustained { get; set; } = 5;
    [JsonPropertyName("customWhitelist")] public GuardCustomWhitelist? CustomWhitelist { get; set; }
    [JsonPropertyName("slowBurnEnforce")] public bool SlowBurnEnforce { get; set; }
    [JsonPropertyName("networkExfilEnforce")] public bool NetworkExfilEnforce { get; set; }
    [JsonPropertyName("cloudSyncEnforce")] public bool CloudSyncEnforce { get; set; }
}

/// <summary>Process names and IPs the server exempts from scoring.</summary>
public class GuardCustomWhitelist
{
    [JsonPropertyName("procs")] public List<string>? Procs { get; set; }
    [JsonPropertyName("ips")] public List<string>? Ips { get; set; }
}
