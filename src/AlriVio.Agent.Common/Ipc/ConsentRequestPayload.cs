using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Ipc;

/// <summary>
/// Consent request data sent to the tray app via IPC (UI_SHOW_CONSENT).
/// </summary>
public class ConsentRequestPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("operatorName")]
    public string OperatorName { get; set; } = "";

    [JsonPropertyName("operatorId")]
    public string? OperatorId { get; set; }

    [JsonPropertyName("ticketId")]
    public string? TicketId { get; set; }

    // v0.16.9 — session flavour ("remote_support" | "file_transfer" | "command") and
    // access mode ("FULL_CONTROL" | "VIEW_ONLY" | "VIEW_AND_ASSIST"). The consent
    // dialog uses these to render a session-type-specific layout (badge, description,
    // security-warning callout). Empty / unknown values fall back to the legacy
    // generic-prompt layout — older services that don't populate these fields keep
    // working unchanged.
    [JsonPropertyName("sessionType")]
    public string SessionType { get; set; } = "";

    [JsonPropertyName("accessMode")]
    public string AccessMode { get; set; } = "";

    /// <summary>
    /// When true the session carries the per-agent "Record remote sessions" flag.
    /// The consent dialog shows the red "this session will be recorded" banner.
    /// </summary>
    [JsonPropertyName("recordingEnabled")]
    public bool RecordingEnabled { get; set; }
}

/// <summary>
/// Active-session banner data (UI_SHOW_ACTIVE_SESSION).
/// </summary>
public class ActiveSessionPayload
{
    [JsonPropertyName("operatorId")]
    public string? OperatorId { get; set; }

    [JsonPropertyName("operatorName")]
    public string? OperatorName { get; set; }

    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    // v0.16.9 — session-flavour + branding + recording badge fields. All optional /
    // additive — older services that omit them render exactly as in v0.16.8.
    [JsonPropertyName("sessionType")]
    public string SessionType { get; set; } = "";

    [JsonPropertyName("startedAt")]
    public string StartedAt { get; set; } = "";

    /// <summary>
    /// Cosmetic red "● RECORDING" pill on the active-session banner.
    /// </summary>
    [JsonPropertyName("recordingEnabled")]
    public bool RecordingEnabled { get; set; }

    /// <summary>
    /// Defaults to true, so a message without "showBadge" still shows the badge; only an explicit
    /// false hides it.
    /// </summary>
    [JsonPropertyName("showBadge")]
    public bool ShowBadge { get; set; } = true;

    /// <summary>
    /// Human-readable ticket number (e.g. 12) when the session is tied to a Support
    /// Ticket created via the client quick menu. Null for ad-hoc / role-based sessions.
    /// </summary>
    [JsonPropertyName("ticketSeq")]
    public int? TicketSeq { get; set; }

    /// <summary>
    /// The ticket title, shown as the red banner line "#N — <subject>" (v0.25.7).
    /// Null / empty for ad-hoc / role-based sessions (banner falls back to "session open").
    /// </summary>
    [JsonPropertyName("ticketSubject")]
    public string? TicketSubject { get; set; }

    /// <summary>
    /// True once the operator has ended the session (banner stays up, Ripristina
    /// hidden, banner-X doubles as the confirm).
    /// </summary>
    [JsonPropertyName("ended")]
    public bool Ended { get; set; }
}

/// <summary>
/// v0.16.9 — Branding-tab visibility payload (UI_APPLY_UI_TABS).
/// Tells the client-side tray app which tabs to show / hide. The agent
/// also runs its own backend gate so toggling client-side UI tabs can
/// never grant an operator capability that the config API didn't.
/// </summary>
public class UiTabsPayload
{
    /// <summary>
    /// Map of tab name → visible. Recognised keys (logo / quickMenu / consent /
    /// activeBanner / recordingBadge) come from BrandingService.
    /// Unknown keys are ignored — forward-compatible with future tabs.
    /// </summary>
    [JsonPropertyName("tabs")]
    public Dictionary<string, bool> Tabs { get; set; } = new();
}

/// <summary>Request for the most recent consent-history entries.</summary>
public class GetConsentHistoryPayload
{
    /// <summary>
    /// A request that omits "limit" asks for 10 entries; zero or negative values are passed through
    /// unchanged.
    /// </summary>
    [JsonPropertyName("limit")]
    public int Limit { get; set; } = 10;
}

/// <summary>Request to close a remote session by id.</summary>
public class CloseRemoteSessionPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";
}

/// <summary>
/// v0.17.2 — full snapshot of the active-support-tickets registry. Pushed
/// service → tray via UI_SUPPORT_TICKETS_SNAPSHOT on every change so the
/// tray's Quick Menu can disable "New Support Ticket" and surface a
/// "Support in progress" indicator.
/// </summary>
public class SupportTicketsSnapshotPayload
{
    /// <summary>
    /// Sent separately from Tickets, so it is not guaranteed to equal Tickets.Count.
    /// </summary>
    [JsonPropertyName("totalActive")]
    public int TotalActive { get; set; }

    [JsonPropertyName("tickets")]
    public List<SupportTicketEntry> Tickets { get; set; } = new();
}

/// <summary>
/// v0.16.9 — Remote-session policy payload (REMOTE_SESSION_CONFIG).
/// All switches must be true for a session of that kind to run. Defaults are
/// permissive so an old service that omits the payload behaves as v0.16.8.
/// </summary>
public class RemotePolicyPayload
{
    [JsonPropertyName("allowClipboard")]
    public bool AllowClipboard { get; set; } = true;

    [JsonPropertyName("allowFileTransfer")]
    public bool AllowFileTransfer { get; set; } = true;

    [JsonPropertyName("allowAudio")]
    public bool AllowAudio { get; set; } = true;

    [JsonPropertyName("allowInput")]
    public bool AllowInput { get; set; } = true;

    /// <summary>
    /// 480 minutes is 8 hours; the default applies only when the key is absent, and zero or
    /// negative values are not rejected here.
    /// </summary>
    [JsonPropertyName("maxDurationMinutes")]
    public int MaxDurationMinutes { get; set; } = 480;

    /// <summary>
    /// v0.17.1 — when false, the agent starts the session immediately without
    /// showing the consent dialog. Used for managed tickets where the operator
    /// has already opened the ticket for support.
    /// </summary>
    [JsonPropertyName("requireConsent")]
    public bool RequireConsent { get; set; } = true;
}

// ── v0.17.0 — Remote Session v2 (PoC) ─────────────────────────────────────────
// IPC envelopes between the local service and the UI tray process for the remote
// session subsystem. Every direction is additive to the existing PoC
// UI_SHOW_CONSENT / REMOTE_CONSENT_RESULT path.

/// <summary>Consent request, tray→service (REMOTE_CONSENT_REQUESTED / REMOTE_CONSENT_RESULT).</summary>
public class RemoteConsentResultPayload
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }
}

/// <summary>Service→tray runtime config: enough to drive local capture and metrics overlay.</summary>
public class RemoteSessionStartedPayload
{
    [JsonPropertyName("selectedMonitor")]
    public int SelectedMonitor { get; set; }

    [JsonPropertyName("peerConnectionType")]
    public string PeerConnectionType { get; set; } = "";

    /// <summary>
    /// Only "codec" has a non-empty default; an absent key reads as "h264" while an absent
    /// encoderType or peerConnectionType reads as empty.
    /// </summary>
    [JsonPropertyName("codec")]
    public string Codec { get; set; } = "h264";

    [JsonPropertyName("encoderType")]
    public string EncoderType { get; set; } = "";
}

/// <summary>Service→tray telemetry overlay.</summary>
public class RemoteSessionStatusPayload
{
    [JsonPropertyName("fps")]
    public int Fps { get; set; }

    /// <summary>
    /// A long, because bits per second can go past int range.
    /// </summary>
    [JsonPropertyName("bitrateBps")]
    public long BitrateBps { get; set; }

    [JsonPropertyName("latencyMs")]
    public int LatencyMs { get; set; }

    [JsonPropertyName("cpuPercent")]
    public int CpuPercent { get; set; }

    [JsonPropertyName("memoryMb")]
    public int MemoryMb { get; set; }

    [JsonPropertyName("resolution")]
    public string Resolution { get; set; } = "";

    [JsonPropertyName("connectionType")]
    public string ConnectionType { get; set; } = "";
}

/// <summary>Service asks tray to reboot (with optional safe-mode flag).</summary>
public class RemoteRebootPayload
{
    /// <summary>Delay before the actual reboot fires (default 10 s — gives consent dialog time to read).</summary>
    [JsonPropertyName("delaySeconds")]
    public int DelaySeconds { get; set; } = 10;

    /// <summary>v0.17.1 — when true, the service first calls <c>bcdedit /set {current} safeboot minimal</c>
    /// then on reconnect clears the flag automatically. Admin can recover from safe mode via the 5th button "Clear Safe-Mode".</summary>
    [JsonPropertyName("safeMode")]
    public bool SafeMode { get; set; }
}

/// <summary>Config-API → tray config blob (per-client slice of RemoteSessionConfig).</summary>
public class RemoteSessionConfigPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("signalingUrl")]
    public string SignalingUrl { get; set; } = "";

    /// <summary>
    /// Carries a credential; it travels in the same JSON as the other fields, so anything that logs
    /// whole payloads will include it.
    /// </summary>
    [JsonPropertyName("agentToken")]
    public string AgentToken { get; set; } = "";

    // v0.27.9 — structured TURN credential (passed alongside signalingUrl/agentToken)
    [JsonPropertyName("turnServers")]
    public List<RemoteTurnServerPayload> TurnServers { get; set; } = new();

    // v0.27.9 — STUN as literal "stun:host:port" URLs
    [JsonPropertyName("stunServers")]
    public List<string> StunServers { get; set; } = new();

    /// <summary>VIEW_ONLY / VIEW_AND_ASSIST / FULL_CONTROL.</summary>
    [JsonPropertyName("accessMode")]
    public string AccessMode { get; set; } = "FULL_CONTROL";

    /// <summary>Optional recording config (null when admin leaves the Recording tab empty).
    /// Shape lives in <see cref="RemoteRecordingConfigPayload"/>.</summary>
    [JsonPropertyName("recording")]
    public RemoteRecordingConfigPayload? Recording { get; set; }

    /// <summary>
    /// Policy's own AllowClipboard and AllowFileTransfer sit beside the top-level ones; the two
    /// sets deserialize independently, and this type does not reconcile them.
    /// </summary>
    [JsonPropertyName("policy")]
    public RemotePolicyPayload? Policy { get; set; }

    [JsonPropertyName("allowClipboard")]
    public bool AllowClipboard { get; set; } = true;

    [JsonPropertyName("allowFileTransfer")]
    public bool AllowFileTransfer { get; set; } = true;

    /// <summary>v0.18.0 Part C — visible monitor descriptors for the operator viewer.
    /// Tray app populates this from <c>EnumDisplayMonitors</c>; service forwards
    /// to <c>MonitorsAvailablePayload</c> in the SIGNAL request_offer envelope.
    /// Null when the tray is on an older build pre-v0.18.0 — operator just sees
    /// the bare-monitor chooser without resolution details.</summary>
    [JsonPropertyName("monitors")]
    public List<RemoteMonitorPayload>? Monitors { get; set; }

    // v0.1.39 — additive taskbar-badge fields. Optional / null-safe: an older config JSON
    // missing them, or a v0.1.38- peer seeing them, parses fine. The badge renderer falls
    // back to "a remote session is active" when these are absent.
    /// <summary>Display name of the admin who started the session. Null if unknown.</summary>
    [JsonPropertyName("operatorName")]
    public string? OperatorName { get; set; }
}

/// <summary>Service→tray stop-session envelope.</summary>
public class RemoteStopSessionPayload
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}

/// <summary>v0.32.5 — service → tray: push a refreshed TURN-credential set to the in-flight
/// viewer without re-prompting consent or restarting the session. Carries the same structured
/// TURN shape as RemoteSessionConfigPayload.TurnServers.</summary>
public class RemoteUpdateTurnPayload
{
    /// <summary>
    /// Same element type as RemoteSessionConfigPayload.TurnServers, so a change to
    /// RemoteTurnServerPayload affects both messages.
    /// </summary>
    [JsonPropertyName("turnServers")]
    public List<RemoteTurnServerPayload> TurnServers { get; set; } = new();
}

// v0.28.1 — live re-bind of an active remote session. When the Recording tab is saved the
// config API rebuilds the desktop blob with the new recording fields and pushes it to the
// already-connected agent through the tray. Reusing RemoteSessionConfigPayload (the same
// shape HandleConfigPushAsync already parses) lets the tray overwrite its streaming context
// in place, so the capture loop and the new recording FileSink start together starting with
// the very next frame — no second consent prompt, no sibling .ivf/.opus files.

// ── v0.17.0 — Remote session signaling relay envelopes (tray↔service on the same box) ──
// These ride the standard IpcEnvelope + EncodeEnvelope path. They are distinct from
// the high-rate Protobuf frame channel and the legacy UI_FRAME_* video path.
// (v0.17.3 — WGC capture + NVENC encode live solely in the tray; any
// service→tray channel for capture-layer control would have been pointless
// and the v0.16.9 UI_START_CAPTURE / UI_FRAME_REQUEST / UI_FRAME stubs are
// retired here.)

/// <summary>Carries a signaling JSON message between the remote-session peer (tray)
/// and the local service (which holds the signaling WebSocket).</summary>
public class SignalingMessagePayload
{
    /// <summary>
    /// A JSON document carried as a string, so it is escaped inside the envelope and must be parsed
    /// a second time by the receiver.
    /// </summary>
    [JsonPropertyName("json")]
    public string Json { get; set; } = "";
}

/// <summary>Service→tray notification: signaling WebSocket closed.</summary>
public class SignalingDisconnectedPayload
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}

// ── v0.18.3 — patch install progress envelopes (tray↔service on the same box) ──
// The service runs the actual PSWindowsUpdate invocation (WindowsUpdateInstaller).
// The tray app owns the user-facing notification: ToastNotifier fires when the first
// KB completes, ProgressBalloon shows live "Installing X/Y" progress, ResultBalloon
// summarises at the end. Payload structs below carry only what the tray needs to
// render — full logs and stack traces stay on the service side.

/// <summary>Service→tray: install job accepted, beginning KB install. Triggers ProgressBalloon.</summary>
public class PatchInstallStartedPayload
{
    [JsonPropertyName("kbs")]
    public List<string> Kbs { get; set; } = new();

    /// <summary>
    /// Sent alongside Kbs rather than derived from it, so the two may differ.
    /// </summary>
    [JsonPropertyName("totalKbs")]
    public int TotalKbs { get; set; }

    /// <summary>
    /// Null when the install has no maintenance window.
    /// </summary>
    [JsonPropertyName("maintenanceWindow")]
    public string? MaintenanceWindow { get; set; }
}

/// <summary>Service→tray: per-KB install complete. Drives toast-on-first-success and ProgressBalloon update.</summary>
public class PatchInstallCompletePayload
{
    [JsonPropertyName("successCount")]
    public int SuccessCount { get; set; }

    [JsonPropertyName("failedCount")]
    public int FailedCount { get; set; }

    [JsonPropertyName("skippedCount")]
    public int SkippedCount { get; set; }

    /// <summary>
    /// The counts are separate fields, so SuccessCount + FailedCount + SkippedCount is not checked
    /// against these list lengths; e.g. FailedCount 2 may arrive with FailedKbs empty.
    /// </summary>
    [JsonPropertyName("failedKbs")]
    public List<string> FailedKbs { get; set; } = new();

    [JsonPropertyName("skippedKbs")]
    public List<string> SkippedKbs { get; set; } = new();

    [JsonPropertyName("rebootRequired")]
    public bool RebootRequired { get; set; }
}
