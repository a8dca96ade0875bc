/*
 * Collects the message-type strings that the agent, desktop helper and tray exchange over IPC.
 * They are grouped by feature: status and enrollment, consent, support requests, activity, remote
 * sessions and signaling, guards, patching, backup, policy overrides and consent history. Every
 * member is an upper-snake const string, and a message type is matched by its value, not the field
 * name. Renaming a field is therefore local, but changing a value changes the protocol for every
 * party. Because const values are inlined at compile time, each component built against this class
 * must be rebuilt after a value changes.
 */
namespace AlriVio.Agent.Common.Ipc;

/// <summary>String constants matching IPC message types across agent, desktop, and tray.</summary>
public static class IpcTypes
{
    public const string StatusUpdate = "STATUS_UPDATE";
    public const string RebootPending = "REBOOT_PENDING";
    public const string PatchScanResult = "PATCH_SCAN_RESULT";
    public const string ScriptOutput = "SCRIPT_OUTPUT";
    public const string GetStatus = "GET_STATUS";

    // Consent flow (agent → tray → agent)
    public const string ConsentRequest = "CONSENT_REQUEST";     // agent → tray: "show consent overlay"
    public const string ConsentDismiss = "CONSENT_DISMISS";     // agent → tray: close overlay
    public const string ConsentResponse = "CONSENT_RESPONSE";   // tray → agent: "user approved/denied"

    // Enrollment flow (tray → agent → tray)
    public const string EnrollmentComplete = "ENROLLMENT_COMPLETE"; // agent → tray
    public const string EnrollmentResult = "ENROLLMENT_RESULT";     // tray → agent
    public const string EnrollRequest = "ENROLL_REQUEST";           // tray → agent
    public const string EnrollStatusUpdate = "ENROLL_STATUS_UPDATE"; // agent → tray
    public const string RequestSupport = "REQUEST_SUPPORT";         // tray → agent
    public const string ResetEnrollment = "RESET_ENROLLMENT";       // tray → agent
    public const string PauseAgent = "PAUSE_AGENT";                // tray → agent
    public const string ResumeAgent = "RESUME_AGENT";              // tray → agent
    public const string RestartAgent = "RESTART_AGENT";            // tray → agent
    public const string TrayShutdownRequest = "TRAY_SHUTDOWN_REQUEST"; // tray → agent
    public const string CheckUpdates = "CHECK_UPDATES";             // tray → agent
    public const string UpdateAvailable = "UPDATE_AVAILABLE";       // agent → tray
    public const string RequestUpdate = "REQUEST_UPDATE";           // tray → agent
    public const string GenerateDiagnostics = "GENERATE_DIAGNOSTICS"; // tray → agent

    // Support request flow (agent -> tray -> agent)
    public const string CancelSupportRequest    = "CANCEL_SUPPORT_REQUEST";
    public const string SupportRequestTaken     = "SUPPORT_REQUEST_TAKEN";
    public const string SupportRequestStatus    = "SUPPORT_REQUEST_STATUS";
    public const string SupportTicketsSync      = "SUPPORT_TICKETS_SYNC";

    // Recording notification
    public const string RecordingNotify = "RECORDING_NOTIFY";

    // Activity tracking flow (agent -> tray -> agent)
    public const string ActiveSession = "ACTIVE_SESSION";
    public const string RemoteProcessSpawned = "REMOTE_PROCESS_SPAWNED";
    public const string BrandingUpdate = "BRANDING_UPDATE";
    public const string UiTabsUpdate = "UI_TABS_UPDATE";
    public const string RemoteBadgePolicy = "REMOTE_BADGE_POLICY";

    // Desktop helper flow
    public const string CloseRemoteSession = "CLOSE_REMOTE_SESSION";
    public const string RequestPortalToken = "REQUEST_PORTAL_TOKEN";
    public const string PortalTokenResult  = "PORTAL_TOKEN_RESULT";

    // Self Healing flow
    public const string GuardSuspendPrompt   = "GUARD_SUSPEND_PROMPT";
    public const string GuardKillNotification = "GUARD_KILL_NOTIFICATION";

    // ── Guards ───────────────────────────────────────────────────────────────
    public const string GuardRateLimit       = "GUARD_RATE_LIMIT";
    public const string GuardConfigUpdated   = "GUARD_CONFIG_UPDATED";
    public const string GuardTamperDetected  = "GUARD_TAMPER_DETECTED";
    public const string GuardDisableConfirm  = "GUARD_DISABLE_CONFIRM";
    public const string GuardLearningExpired = "GUARD_LEARNING_EXPIRED";

    public const string GuardConfigUpdate = "GUARD_CONFIG_UPDATE";
    public const string GuardResume = "GUARD_RESUME";
    public const string GuardKill   = "GUARD_KILL";

    public const string GuardDisableResponse = "GUARD_DISABLE_RESPONSE";

    // Remote session
    public const string RemoteSessionConfig = "REMOTE_SESSION_CONFIG";
    public const string RemoteStopSession = "REMOTE_STOP_SESSION";
    public const string RemoteUpdateTurn = "REMOTE_UPDATE_TURN";
    public const string RemoteConsentResult = "REMOTE_CONSENT_RESULT";
    public const string RemoteAgentReady = "REMOTE_AGENT_READY";
    public const string RemoteSessionStarted = "REMOTE_SESSION_STARTED";
    public const string RemoteSessionStatus = "REMOTE_SESSION_STATUS";
    public const string RemoteSessionEnded = "REMOTE_SESSION_ENDED";
    public const string RemoteSessionError = "REMOTE_SESSION_ERROR";
    public const string RemoteRecordingUpload = "REMOTE_RECORDING_UPLOAD";
    public const string RemoteSendSAS = "REMOTE_SEND_SAS";
    public const string RemoteReboot = "REMOTE_REBOOT";

    // Signaling tunnel
    public const string SignalingSend = "SIGNALING_SEND";
    public const string SignalingRecv = "SIGNALING_RECV";
    public const string SignalingConnected = "SIGNALING_CONNECTED";
    public const string SignalingDisconnected = "SIGNALING_DISCONNECTED";

    // Server-triggered session launch
    public const string LaunchRemote   = "LAUNCH_REMOTE";
    public const string RemoteLaunched = "REMOTE_LAUNCHED";

    // Patch Management subsystem
    public const string PatchInstallStarted  = "PATCH_INSTALL_STARTED";
    public const string PatchInstallProgress = "PATCH_INSTALL_PROGRESS";
    public const string PatchInstallComplete = "PATCH_INSTALL_COMPLETE";
    public const string PatchRebootPrompt    = "PATCH_REBOOT_PROMPT";
    public const string PatchRebootCountdown = "PATCH_REBOOT_COUNTDOWN";
    public const string PatchDeferReboot     = "PATCH_DEFER_REBOOT";
    public const string PatchRebootNow       = "PATCH_REBOOT_NOW";
    public const string PatchInstallNow      = "PATCH_INSTALL_NOW";
    public const string PatchScanNow         = "PATCH_SCAN_NOW";
    public const string PatchCancelInstall   = "PATCH_CANCEL_INSTALL";

    // Backup subsystem
    public const string BackupStarted            = "BACKUP_STARTED";
    public const string BackupProgress           = "BACKUP_PROGRESS";
    public const string BackupThrottled          = "BACKUP_THROTTLED";
    public const string BackupPaused             = "BACKUP_PAUSED";
    public const string BackupResumed            = "BACKUP_RESUMED";
    public const string BackupCompleted          = "BACKUP_COMPLETED";
    public const string BackupFailed             = "BACKUP_FAILED";
    public const string BackupSchedule           = "BACKUP_SCHEDULE";
    public const string BackupBrowseResp         = "BACKUP_BROWSE_RESP";
    public const string BackupRestoreStatus      = "BACKUP_RESTORE_STATUS";
    public const string BackupRestoreResp        = "BACKUP_RESTORE_RESP";
    public const string BackupRunNowResp         = "BACKUP_RUN_NOW_RESP";
    public const string BackupSnapshotsListResp  = "BACKUP_SNAPSHOTS_LIST_RESP";
    public const string BackupSnapshotManifestResp = "BACKUP_SNAPSHOT_MANIFEST_RESP";

    /// <summary>
    /// BackupPauseReq, BackupResumeReq and BackupCancelReq have no _RESP counterpart above. Only
    /// the first two have a past-tense name there, BACKUP_PAUSED and BACKUP_RESUMED.
    /// </summary>
    public const string BackupPauseReq    = "BACKUP_PAUSE_REQ";
    public const string BackupResumeReq   = "BACKUP_RESUME_REQ";
    public const string BackupCancelReq   = "BACKUP_CANCEL_REQ";
    public const string BackupBrowseReq   = "BACKUP_BROWSE_REQ";
    public const string BackupRestoreReq  = "BACKUP_RESTORE_REQ";
    public const string BackupRunNowReq   = "BACKUP_RUN_NOW_REQ";
    public const string BackupSnapshotsListReq  = "BACKUP_SNAPSHOTS_LIST_REQ";
    public const string BackupSnapshotManifestReq = "BACKUP_SNAPSHOT_MANIFEST_REQ";

    // ── Local scheduling policy override ───────────────────────────────
    public const string SetPolicyOverride         = "SET_POLICY_OVERRIDE";
    public const string ClearPolicyOverride       = "CLEAR_POLICY_OVERRIDE";
    public const string GetCurrentPolicy          = "GET_CURRENT_POLICY";
    public const string PolicyStatus              = "POLICY_STATUS";
    public const string PolicyOverrideCleared     = "POLICY_OVERRIDE_CLEARED";

    // ── Consent history ────────────────────────────────────────────────
    public const string ConsentPrefsCleared       = "CONSENT_PREFS_CLEARED";
    /// <summary>
    /// This group uses a _REPLY suffix where the backup group uses _RESP, so any suffix-based
    /// matching has to allow for both.
    /// </summary>
    public const string GetConsentHistory         = "GET_CONSENT_HISTORY";
    public const string ConsentHistoryReply       = "CONSENT_HISTORY_REPLY";
}
