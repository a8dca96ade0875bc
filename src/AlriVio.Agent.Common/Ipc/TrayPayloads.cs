using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>Tray → service (CONSENT_RESPONSE): the user's answer to a consent prompt.</summary>
public class ConsentResponsePayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    /// <summary>The same answer under the name the older consent handler reads.</summary>
    [JsonIgnore]
    public bool Accepted => Allowed;
}

/// <summary>Tray → service (ENROLLMENT_RESULT): outcome of an enrollment the tray ran itself.</summary>
public class EnrollmentResultPayload
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("enrollmentId")]
    public string? EnrollmentId { get; set; }
}

/// <summary>Tray → service (ENROLL_REQUEST): enroll this machine with a code.</summary>
public class EnrollRequestPayload
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("agentVersion")]
    public string AgentVersion { get; set; } = "";

    [JsonPropertyName("customServerUrl")]
    public string? CustomServerUrl { get; set; }
}

/// <summary>
/// Service → tray (ENROLL_STATUS_UPDATE). Phase is one of REQUEST_SUBMITTED, PENDING_REVIEW,
/// ENROLLED, ALREADY_ENROLLED, REJECTED, EXPIRED, ERROR.
/// </summary>
public class EnrollStatusUpdatePayload
{
    [JsonPropertyName("phase")]
    public string Phase { get; set; } = "";

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>Service → tray (RECORDING_NOTIFY): a technician started or stopped recording.</summary>
public class RecordingNotifyPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("trigger")]
    public string? Trigger { get; set; }

    [JsonPropertyName("technicianName")]
    public string? TechnicianName { get; set; }
}

/// <summary>Service → tray (REMOTE_BADGE_POLICY). A payload without "enabled" keeps the badge on.</summary>
public class RemoteBadgePolicyPayload
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("version")]
    public string? Version { get; set; }
}

/// <summary>
/// Service → tray (GUARD_SUSPEND_PROMPT), read from the keys the response engine sends:
/// "timeout" is the seconds before the automatic kill and "reason" the suspend queue line.
/// </summary>
public class GuardSuspendPayload
{
    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    [JsonPropertyName("processName")]
    public string? ProcessName { get; set; }

    [JsonPropertyName("processPath")]
    public string? ProcessPath { get; set; }

    [JsonPropertyName("score")]
    public int Score { get; set; }

    [JsonPropertyName("timeout")]
    public int TimeoutSec { get; set; } = 60;

    [JsonPropertyName("reason")]
    public string? QueuePosition { get; set; }

    [JsonPropertyName("breakdown")]
    public string? Breakdown { get; set; }

    [JsonPropertyName("affectedFiles")]
    public string? AffectedFiles { get; set; }
}

/// <summary>One open support ticket, as synced from the portal (SUPPORT_TICKETS_SYNC).</summary>
public class SupportTicketEntry
{
    [JsonPropertyName("ticketId")]
    public string TicketId { get; set; } = "";

    [JsonPropertyName("ticketSeq")]
    public int TicketSeq { get; set; }

    /// <summary>new, on_hold, resolved, or any other value for in progress.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("assigneeName")]
    public string? AssigneeName { get; set; }

    [JsonPropertyName("holdReasonName")]
    public string? HoldReasonName { get; set; }

    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; set; } = "";
}

/// <summary>Service → tray (PORTAL_TOKEN_RESULT): a one-time portal login token, or an error code.</summary>
public class PortalTokenResultPayload
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("portalUrl")]
    public string? PortalUrl { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>Service → tray (CONSENT_HISTORY_REPLY): Items on success, Error otherwise.</summary>
public class ConsentHistoryReplyPayload
{
    [JsonPropertyName("items")]
    public List<ConsentHistoryItemPayload>? Items { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public class ConsentHistoryItemPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("operatorName")]
    public string OperatorName { get; set; } = "";

    [JsonPropertyName("sessionType")]
    public string SessionType { get; set; } = "";

    [JsonPropertyName("approved")]
    public bool Approved { get; set; }

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; set; } = "";

    [JsonPropertyName("endedAt")]
    public string? EndedAt { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
}

/// <summary>Service → tray (BRANDING_UPDATE): the MSP's branding; any field may be null.</summary>
public class BrandingUpdatePayload
{
    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("hours")]
    public string? Hours { get; set; }

    [JsonPropertyName("logoUrl")]
    public string? LogoUrl { get; set; }

    [JsonPropertyName("portalUserEmail")]
    public string? PortalUserEmail { get; set; }
}

/// <summary>Service → tray (LAUNCH_REMOTE): start a process in the user's session.</summary>
public class LaunchRemotePayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("exePath")]
    public string ExePath { get; set; } = "";

    [JsonPropertyName("args")]
    public string Args { get; set; } = "";
}

/// <summary>Tray → service (REMOTE_LAUNCHED): answer to LAUNCH_REMOTE with the same RequestId.</summary>
public class RemoteLaunchedPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("pid")]
    public int Pid { get; set; }
}

/// <summary>
/// Remote-session process → service (REMOTE_SESSION_ERROR). Code and Fatal are null when absent,
/// so the reader can apply its own defaults.
/// </summary>
public class RemoteSessionErrorPayload
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("fatal")]
    public bool? Fatal { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>One TURN server with its time-limited credential.</summary>
public class RemoteTurnServerPayload
{
    [JsonPropertyName("urls")]
    public List<string> Urls { get; set; } = new();

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("credential")]
    public string Credential { get; set; } = "";

    [JsonPropertyName("expiresAt")]
    public string ExpiresAt { get; set; } = "";
}

/// <summary>Where and how a remote session's recording is uploaded.</summary>
public class RemoteRecordingConfigPayload
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("format")]
    public string Format { get; set; } = "";

    [JsonPropertyName("tenantId")]
    public string TenantId { get; set; } = "";

    [JsonPropertyName("uploadUrl")]
    public string UploadUrl { get; set; } = "";

    [JsonPropertyName("uploadToken")]
    public string UploadToken { get; set; } = "";
}

/// <summary>One display the operator can pick, as the tray enumerates it.</summary>
public class RemoteMonitorPayload
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("isPrimary")]
    public bool IsPrimary { get; set; }
}
