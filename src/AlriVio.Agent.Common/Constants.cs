namespace AlriVio.Agent.Common;

/// <summary>
/// Names, timing constants and resolved Windows paths for the AlriVio Agent. Paths derive
/// from a managed <see cref="Environment.SpecialFolder"/>, so every consumer agrees on
/// the same root.
/// </summary>
public static class Constants
{
    public const string AppName = "AlriVio";
    public const string ServiceName = "AlriVioAgent";
    public const string DisplayName = "AlriVio Agent";
    public const string PipeName = "AlriVioAgent";
    public const string PipeFullPath = @"\\.\pipe\AlriVioAgent";

    // ── Heartbeat ──
    public const int HeartbeatIntervalSec = 30;
    /// <summary>
    /// Counted in heartbeat ticks, so 10 × 30 s gives the ~5-minute cadence; the other EveryN
    /// values scale the same way.
    /// </summary>
    public const int FullReportEveryN = 10; // every ~5 minutes
    public const int ExtendedReportEveryN = 60; // every ~30 minutes
    // Offset keeps the ~5-minute base report and the 30-minute extended report on
    // different ticks.
    public const int ExtendedReportOffset = 57;
    /// <summary>
    /// 120 ticks × 30 s = 3600 s, one inventory per hour.
    /// </summary>
    public const int InventoryEveryN = 120; // every ~60 minutes
    /// <summary>
    /// At a 5-second poll, a 30-minute enrollment timeout allows about 360 polls.
    /// </summary>
    public const int EnrollmentPollSec = 5;
    public const int EnrollmentTimeoutMin = 30;
    public const int HttpTimeoutSec = 30;
    public const int EnrollmentHttpTimeoutSec = 10;
    public const int PipeReconnectDelaySec = 3;

    // ── Maintenance-recording consent ──
    public const int ConsentPromptSeconds = 60;   // consent window the tray shows the tech
    /// <summary>
    /// Five seconds longer than the 60-second tray prompt, so an answer given at the end of the
    /// tray window still reaches the service in time.
    /// </summary>
    public const int ConsentServiceGateSeconds = 65; // service-side consent tolerance

    // ── Endpoints ──
    public const string DefaultControlPlaneUrl = "https://agent.controlplane.example/api/v2";
    public const string DefaultPortalUrl = "https://portal.controlplane.example";

    // ── Logging ──
    public const long MaxLogSizeBytes = 10_485_760; // 10 MB
    /// <summary>
    /// With three backups, log disk use peaks at about four files of 10 MB each.
    /// </summary>
    public const int MaxLogBackups = 3;

    // ── Build identity ──
    public const string AgentVersion = "0.60.21";
    public const string PlatformId = "windows";
    public const string AgentVariant = "full";
    public const bool IsServer = false;

    /// <summary>
    /// CommonApplicationData resolves to the same machine-wide folder for the service and every
    /// user, so all machine state shares this root.
    /// </summary>
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName);
    public static string StateDir => Path.Combine(DataDir, "state");
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string RecordingsDir => Path.Combine(DataDir, "recordings");
    /// <summary>
    /// The .dpapi suffix marks files written as encrypted blobs rather than readable JSON.
    /// </summary>
    public static string IdentityPath => Path.Combine(StateDir, "agent-identity.json.dpapi");
    public static string BootstrapPath => Path.Combine(StateDir, "bootstrap.json.dpapi");

    /// <summary>DPAPI blob persisting remote-maintenance recording-artifact retry state.</summary>
    public static string RecordingRetryStatePath => Path.Combine(StateDir, "recording-retry.json.dpapi");

    /// <summary>DPAPI blob persisting the technician's remote-maintenance consent preferences.</summary>
    public static string ConsentPreferencesPath => Path.Combine(StateDir, "consent-preferences.json.dpapi");

    /// <summary>File holding the control plane base URL.</summary>
    public static string ControlPlaneUrlPath => Path.Combine(StateDir, "control-plane-url.txt");

    /// <summary>Plaintext file holding a pending one-time enrollment code.</summary>
    public static string PendingEnrollmentCodePath => Path.Combine(StateDir, "pending-enrollment-code.txt");

    /// <summary>Optional local update-channel override. Absent ⇒ release default.</summary>
    public static string UpdateChannelOverridePath => Path.Combine(StateDir, "update-channel.json");

    public static string ConfigSchemaVersionPath => Path.Combine(StateDir, "config-schema-version.json");

    // User-scoped per-tech state written by the tray app.
    public static string PortalCredentialsPath => Path.Combine(UserDataDir, "portal-credentials.json.dpapi");

    /// <summary>Per-user data directory under LocalApplicationData.</summary>
    public static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

    /// <summary>In-flight support-request state (plain JSON).</summary>
    public static string SupportRequestStatePath => Path.Combine(UserDataDir, "support-request.json");

    /// <summary>Portal tickets snapshot (plain JSON).</summary>
    public static string SupportTicketsStatePath => Path.Combine(UserDataDir, "support-tickets.json");

    /// <summary>Primary agent log file.</summary>
    public static string LogFilePath => Path.Combine(LogDir, "agent.log");

    /// <summary>Patching state directory under the machine state directory.</summary>
    public static string PatchStateDir => Path.Combine(StateDir, "patch");

    /// <summary>Patch-install state file.</summary>
    public static string PatchInstallStatePath => Path.Combine(PatchStateDir, "install-state.json");

    /// <summary>Ransomware Guard state directory under the machine state directory.</summary>
    public static string GuardStateDir => Path.Combine(StateDir, "guard");

    /// <summary>Primary Ransomware Guard state file path.</summary>
    public static string GuardStatePath => Path.Combine(GuardStateDir, "ransomware-guard-state.json");

    /// <summary>Persistent Ransomware Guard event log path.</summary>
    public static string GuardEventLogPath => Path.Combine(GuardStateDir, "guard-event-log.json");

    /// <summary>Local pending-alert file path.</summary>
    public static string GuardPendingAlertsPath => Path.Combine(GuardStateDir, "pending-alerts.json");

    /// <summary>Structured forensic report artifact directory.</summary>
    public static string GuardForensicDir => Path.Combine(GuardStateDir, "forensic-reports");

    /// <summary>Quarantine artifact directory.</summary>
    public static string GuardQuarantineDir => Path.Combine(GuardStateDir, "quarantine");

    // Registry-backed Guard configuration key.
    public const string GuardRegistryKey = @"SOFTWARE\AlriVio\Guard";

    /// <summary>
    /// Caps the in-memory Guard event log, and the 300-second interval below spaces out writes to
    /// disk.
    /// </summary>
    public const int GuardEventLogMaxEntries = 500;
    public const int GuardEventLogPersistIntervalSec = 300; // 5 min debounce
    public const int GuardEventBusCapacity = 1000;
    public const int GuardTamperCheckIntervalSec = 60;
    public const int GuardProfilePollIntervalSec = 300; // 5 min
    public const int GuardCanaryQuickCheckSec = 30;
    public const int GuardCanaryFullCheckSec = 300; // 5 min
    public const int GuardShadowCountCheckSec = 30;
    public const int GuardServiceHealthCheckSec = 15;

    // ── Backup module constants ──
    public const string BackupPipeName = "AlriVioBackup";
    public const string BackupPipeFullPath = @"\\.\pipe\AlriVioBackup";

    public static string BackupDir => Path.Combine(DataDir, "backup");
    public static string BackupStateDir => Path.Combine(BackupDir, "state");
    public static string BackupJobsDir => Path.Combine(BackupDir, "jobs");
    public static string BackupStagingDir => Path.Combine(BackupDir, "staging");
    public static string BackupTempDir => Path.Combine(BackupDir, "temp");
    public static string BackupLogsDir => Path.Combine(BackupDir, "logs");
    public static string BackupConfigPath => Path.Combine(BackupDir, "config.json.dpapi");
    public static string BackupStatePath => Path.Combine(BackupStateDir, "backup-state.json.dpapi");
    public static string BackupDedupIndexPath => Path.Combine(BackupStateDir, "dedup-index.sqlite");

    // Pipe handshake timeout between service and backup engine.
    public const int BackupEngineAuthTimeoutMs = 10_000;

    // Time the manager waits for the engine to report ready.
    public const int BackupEngineReadyTimeoutMs = 30_000;

    // Engine heartbeat cadence and service-side silence timeout.
    public const int BackupEngineHeartbeatIntervalMs = 5_000;
    /// <summary>
    /// 30 s of silence at a 5-second heartbeat means about six missed beats before the engine
    /// counts as unresponsive.
    /// </summary>
    public const int BackupEngineHeartbeatTimeoutMs = 30_000;

    // Grace window for the engine to exit cleanly on shutdown.
    public const int BackupEngineGracefulShutdownMs = 10_000;

    // Maximum automatic engine restarts.
    public const int BackupEngineMaxRespawns = 3;

    // Max time a job may wait in the engine queue.
    public const int BackupEngineQueueWaitMs = 30_000;

    // Bound on pending service-side job requests.
    public const int BackupEngineMaxQueueDepth = 5;

    // Pipe creation retry cadence.
    public const int BackupPipeCreationRetryDelayMs = 200;
    /// <summary>
    /// Five retries at 200 ms give pipe creation about one second in total.
    /// </summary>
    public const int BackupPipeCreationMaxRetries = 5;

    // Engine→service progress report cadence default.
    public const int BackupProgressReportIntervalMs = 10_000;

    // Engine checkpoint emission cadence (seconds).
    public const int BackupCheckpointIntervalSec = 30;

    // Checkpoint snapshot freshness ceiling.
    public const int BackupCheckpointMaxAgeHours = 4;

    // ── Backup retention constants ──

    // Job-history files.
    public const int BackupRetentionJobFileDays = 7;

    // Staging area.
    public const int BackupRetentionStagingHours = 48;

    // Upload markers.
    public const int BackupRetentionUploadMarkerHours = 24;

    // VSS shadow mount temp artifacts.
    public const int BackupRetentionVssTempHours = 24;

    // Per-job database dumps.
    public const int BackupRetentionDbDumpHours = 24;

    // Backup engine logs.
    public const int BackupRetentionEngineLogDays = 30;

    // Dedup index size above which it is vacuumed.
    public const long BackupDedupVacuumThresholdBytes = 524_288_000; // 500 MB

    // ── General retention ──
    public const int RetentionLogDays = 30;

    // Orphan recording bundles are pruned once older than this.
    public const int RetentionOrphanRecordingHours = 2;

    // Maintenance recording metadata records retention horizon.
    public const int RetentionRecordingDays = 30;

    /// <summary>
    /// Capabilities the agent declares at heartbeat.
    /// </summary>
    public static readonly string[] AgentCapabilities =
    {
        "monitoring", "patching", "security", "services", "events",
        "terminal", "script", "diagnostic", "alerts",
        "telemetry_cache",
        "backup.list_files",
    };
}
