using System.Text.Json.Serialization;
using AlriVio.Agent.Common.Collectors;

namespace AlriVio.Agent.Common;

/// <summary>One update a Windows Update scan found that is not installed yet.</summary>
public class PatchInfo
{
    /// <summary>"KB5034441", or "" for updates without a KB article.</summary>
    [JsonPropertyName("kb")] public string Kb { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    /// <summary>The MSRC rating lower-cased (critical, important, moderate, low); unrated updates
    /// take their category: security, critical, else unspecified.</summary>
    [JsonPropertyName("severity")] public string Severity { get; set; } = "unspecified";
}

/// <summary>Result of one <see cref="WindowsUpdateCollector.ScanAvailableUpdates"/>.</summary>
public class PatchScanReport
{
    [JsonPropertyName("patches")] public List<PatchInfo> Patches { get; set; } = new();
    [JsonPropertyName("pendingReboot")] public bool PendingReboot { get; set; }
    /// <summary>Where the automatic-update policy comes from; null when it could not be read.</summary>
    [JsonPropertyName("windowsAutoUpdate")] public PolicyDetectionResult? WindowsAutoUpdate { get; set; }
    [JsonPropertyName("windowsDefenderRealtime")] public WindowsDefenderRealtimeInfo? WindowsDefenderRealtime { get; set; }
}

/// <summary>Outcome of installing or uninstalling one KB.</summary>
public class PatchInstallResult
{
    [JsonPropertyName("kb")] public string Kb { get; set; } = "";
    [JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>Nothing was done: the KB is not pending (install) or not removable (uninstall).</summary>
    [JsonPropertyName("skipped")] public bool Skipped { get; set; }
    [JsonPropertyName("restartPending")] public bool RestartPending { get; set; }
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
}

/// <summary>Daily window in which patching may run; a start later than the end wraps midnight.</summary>
public class PatchMaintenanceWindow
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    /// <summary>"HH:mm" in <see cref="Timezone"/>.</summary>
    [JsonPropertyName("startTime")] public string StartTime { get; set; } = "";
    [JsonPropertyName("endTime")] public string EndTime { get; set; } = "";
    /// <summary>A system time-zone id; empty means the machine's zone.</summary>
    [JsonPropertyName("timezone")] public string Timezone { get; set; } = "";
}

/// <summary>The server's patch policy as the service's own scan-and-install loop reads it.</summary>
public class PatchPolicy
{
    /// <summary>manual, auto_all or auto_critical_security.</summary>
    [JsonPropertyName("approvalMode")] public string ApprovalMode { get; set; } = "manual";
    [JsonPropertyName("maintenanceWindow")] public PatchMaintenanceWindow? MaintenanceWindow { get; set; }
    [JsonPropertyName("autoReboot")] public bool AutoReboot { get; set; }
    [JsonPropertyName("rebootDelayMinutes")] public int RebootDelayMinutes { get; set; }
}

/// <summary>The server's patch policy as <see cref="Managers.PatchManager"/> applies it.</summary>
public class PatchPolicyConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    /// <summary>manual, auto_all or auto_critical_security.</summary>
    [JsonPropertyName("approvalMode")] public string ApprovalMode { get; set; } = "manual";
    [JsonPropertyName("approvedKbs")] public List<string> ApprovedKbs { get; set; } = new();
    [JsonPropertyName("blacklistKbs")] public List<string> BlacklistKbs { get; set; } = new();
    [JsonPropertyName("scope")] public PatchScope Scope { get; set; } = new();
    [JsonPropertyName("window")] public PatchMaintenanceWindow? Window { get; set; }
    [JsonPropertyName("reboot")] public PatchRebootPolicy Reboot { get; set; } = new();
}

public class PatchScope
{
    [JsonPropertyName("securityOnly")] public bool SecurityOnly { get; set; }
}

public class PatchRebootPolicy
{
    /// <summary>auto, prompt_user, suppress or schedule.</summary>
    [JsonPropertyName("policy")] public string Policy { get; set; } = "prompt_user";
    /// <summary>Durations as "30m" or "4h"; empty or "never" means none.</summary>
    [JsonPropertyName("promptDelay")] public string PromptDelay { get; set; } = "";
    [JsonPropertyName("forceAfter")] public string ForceAfter { get; set; } = "";
}

/// <summary>An install chain persisted for resume across a reboot or a service restart.</summary>
public class PatchInstallState
{
    public string ChainId { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string TriggeredBy { get; set; } = "";
    public List<string> AllKbs { get; set; } = new();
    public List<string> CompletedKbs { get; set; } = new();
    public List<string> FailedKbs { get; set; } = new();
    public List<string> SkippedKbs { get; set; } = new();
    public bool RebootPending { get; set; }
    /// <summary>Round-trip ("o") UTC time of a scheduled reboot.</summary>
    public string? RebootScheduledAt { get; set; }
}

/// <summary>The heartbeat's <c>patchStatus</c> block.</summary>
public class PatchStatusData
{
    [JsonPropertyName("state")] public string State { get; set; } = "idle";
    [JsonPropertyName("currentKb")] public string? CurrentKb { get; set; }
    [JsonPropertyName("totalKbs")] public int TotalKbs { get; set; }
    [JsonPropertyName("completedKbs")] public int CompletedKbs { get; set; }
    [JsonPropertyName("wsusManaged")] public bool WsusManaged { get; set; }
    [JsonPropertyName("lastScanAt")] public string? LastScanAt { get; set; }
    [JsonPropertyName("rebootPending")] public bool RebootPending { get; set; }
    [JsonPropertyName("rebootDeadline")] public string? RebootDeadline { get; set; }
}
