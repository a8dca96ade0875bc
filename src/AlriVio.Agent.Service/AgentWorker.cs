using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Service.Remote;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    /// <summary>
    /// All outbound calls from this worker go through this one client; the heartbeat, script,
    /// terminal and patch managers share it (see the constructor).
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly Logger _log = Logger.Instance;
    private readonly HeartbeatManager _heartbeat;
    private readonly ScriptExecutor _scripts;
    private readonly AutoUpdateManager _autoUpdate = new();
    private readonly RetentionManager _retention = new();
    private readonly RecordingRetryTracker _recordingRetry = new();
    private System.Threading.Timer? _retentionTimer;
    private readonly PipeServer _pipe = new();
    private readonly TerminalManager _terminal;
    private readonly PatchManager _patchManager;
    private readonly BackupManager _backup = new();
    private CommandWebSocketManager? _cmdWs;
    private AgentIdentity? _identity;
    private BootstrapIdentity? _bootstrap;
    private BootstrapCredentialsStore? _bootstrapStore;
    private AccessTokenManager? _accessTokenManager;
    private BootstrapRotationManager? _bootstrapRotationManager;
    private DateTime _lastHeartbeat = DateTime.MinValue;
    private DateTime _lastPatchScan = DateTime.MinValue;
    private DateTime _lastScriptPoll = DateTime.MinValue;
    private int _lastCpu, _lastMem, _lastDiskPct;
    /// <summary>
    /// Version string used in log lines; LoadVersion may replace it at construction, so it can
    /// differ from the value written to the registry.
    /// </summary>
    private string _agentVersion = "0.60.21";
    private PatchPolicy _patchPolicy;
    private bool _paused = false;
    /// <summary>
    /// Captured when the worker is constructed, before ExecuteAsync runs.
    /// </summary>
    private DateTime _serviceStartTime = DateTime.UtcNow;
    private RansomwareGuard? _guard;
    private PowerModeChangedEventHandler? _powerEventHandler;
    private SecurityData? _lastSecurity;
    private PatchScanReport? _lastPatchReport;
    private AgentUpdateInfo? _lastAgentUpdate;
    private readonly ConcurrentDictionary<string, AlriVioRemoteManager> _activeRemoteSessions = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<int?>> _remoteLaunchRequests = new();
    private RecordingNotifyPayload? _lastRecordingNotify;
    private ActiveSessionPayload? _lastActiveSession;
    private BrandingUpdatePayload? _lastBranding;
    private UiTabsPayload? _lastUiTabs;
    private RemoteBadgePolicyPayload? _lastRemoteBadge;
    private DateTime _brandingFetchedAt = DateTime.MinValue;

    // Guards HandleEnrollRequest against a second enrollment starting while one is in flight.
    private bool _enrollmentInFlight = false;
    /// <summary>
    /// Lock object for _enrollmentInFlight.
    /// </summary>
    private readonly object _enrollmentLock = new();

    // ── Consent — pending requests waiting for operator response ──
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingConsents = new();

    // ── Support invite (P4.6) — cached remote access policy ──
    private RemoteAccessPolicyPayload? _currentRemoteAccessPolicy;

    // C12: Track active emergency override
    private EmergencyOverrideInfo? _currentEmergencyOverride;

    // ── NATS transport — canonical ops command path ──
    private NatsCommandTransport? _natsTransport;

    // ── NATS heartbeat ──
    private NatsHeartbeatPublisher? _natsHeartbeat;
    private NATS.Client.Core.NatsConnection? _natsHeartbeatConn;
    private string? _natsTenantId;

    // ── NATS live creds refresh ──
    private NatsCredsRefreshManager? _natsCredsRefresh;
    private string? _natsServerUrl;
    /// <summary>
    /// Root token kept so NATS connections can be re-established later under the same cancellation.
    /// </summary>
    private CancellationToken _natsRootCt;
    private const int NatsHealthCheckIntervalSec = 30;

    // Serializes the close + reassign window when re-establishing the NATS connection.
    private readonly SemaphoreSlim _natsReestablishLock = new(1, 1);

    /// <summary>
    /// The managers that take _api are built here because field initializers cannot refer to
    /// another instance field.
    /// </summary>
    public AgentWorker()
    {
        _heartbeat = new HeartbeatManager(_api);
        _scripts   = new ScriptExecutor(_api);
        _terminal  = new TerminalManager(_api);
        _patchManager = new PatchManager(_api);
        LoadVersion();
    }

    /// <summary>
    /// Only Resume is acted on. When the legacy WebSocket is off, _cmdWs is null and this handler
    /// just logs.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        _log.Agent($"[Power] PowerModeChanged: {e.Mode}");

        // Resume from sleep — force WS reconnect
        if (e.Mode == PowerModes.Resume)
        {
            _log.Agent("[Power] System resumed from sleep — forcing command WebSocket reconnect");
            try
            {
                _cmdWs?.ForceReconnect("system_resume");
            }
            catch (Exception ex)
            {
                _log.Error($"[Power] ForceReconnect failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Run a retention sweep and drain any pending recording upload retries.
    /// </summary>
    private async Task RunRetentionCycleAsync()
    {
        try { _retention.RunNow(); } catch (Exception ex) { _log.Error($"[retention-cycle] sweep failed: {ex.Message}"); }
        // Takes a local copy so the null check and the later use see the same identity even if
        // _identity is replaced meanwhile.
        var id = _identity;
        if (id is null) return;
        try { await _recordingRetry.RunAsync(id.AgentId, id.AccessToken); }
        catch (Exception ex) { _log.Error($"[retention-cycle] recording retry failed: {ex.Message}"); }
    }

    /// <summary>
    /// The version is written as a fixed literal, not from _agentVersion. Failures, including a
    /// missing registry or no access, are logged and never stop startup.
    /// </summary>
    private void SyncRegistryVersion()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlriVio");
            key?.SetValue("Version", "0.60.21");
            _log.Agent("Registry version synced to 0.60.21");
        }
        catch (Exception ex) { _log.Agent("Registry version sync failed (non-fatal): " + ex.Message); }
    }

    /// <summary>
    /// Polls every 5 seconds until an identity exists or cancellation is requested. Cancellation
    /// during the delay throws OperationCanceledException to the caller, not a clean exit.
    /// </summary>
    private async Task WaitForEnrollment(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Check if enrollment was saved (by us or by IPC Core)
            if (_identity is null)
            {
                _identity = CredentialStore.Load();
            }

            if (_identity is not null)
            {
                _log.Agent($"Enrollment detected — Agent ID: {_identity.AgentId}");
                // Set up managers using whichever credentials landed.
                await TryStartBootstrapManagersAsync(CredentialStore.GetControlPlaneUrl(), ct);
                BroadcastStatus();
                _ = FetchBrandingAsync();
                await RunMonitoringLoop(ct);
                // The monitoring loop only returns on cancellation, so this break only ends the
                // wait after shutdown.
                break;
            }

            // Waiting for enrollment is progress too, so the liveness watchdog must not kill an
            // agent that is simply not enrolled yet.
            LivenessWatchdog.Touch();
            await Task.Delay(5000, ct);
        }
    }

    /// <summary>
    /// Reads the version from version.json next to the binary; the built-in default stays when the
    /// file is missing or has no "version".
    /// </summary>
    private void LoadVersion()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "version.json");
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                _agentVersion = doc.RootElement.GetProperty("version").GetString() ?? _agentVersion;
            }
        }
        catch { }
    }

    /// <summary>
    /// A remote reboot into safe mode sets the safeboot flag; once the agent is back up in safe
    /// mode (SM_CLEANBOOT non-zero) the flag is deleted so the next boot is normal again.
    /// </summary>
    private void ClearSafebootIfActive()
    {
        try
        {
            if (NativeMethods.GetSystemMetrics(67) == 0) return;
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bcdedit.exe", "/deletevalue {current} safeboot")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            p?.WaitForExit(10_000);
            _log.Agent($"[SafeMode] Booted in safe mode — safeboot flag cleared (exit={p?.ExitCode})");
        }
        catch (Exception ex) { _log.Error($"[SafeMode] safeboot check failed: {ex.Message}"); }
    }

    /// <summary>Tray processes that were running before this service process started.</summary>
    private static List<System.Diagnostics.Process> StaleTrayProcesses()
    {
        var serviceStart = System.Diagnostics.Process.GetCurrentProcess().StartTime;
        return System.Diagnostics.Process.GetProcessesByName("AlriVio.Agent").Where(p =>
        {
            try { return p.StartTime < serviceStart; }
            catch { return false; }
        }).ToList();
    }

    /// <summary>Asks connected trays to exit when trays from before this start are running.</summary>
    private void BroadcastTrayShutdownHint()
    {
        if (StaleTrayProcesses().Count == 0) return;
        _log.Agent("[StaleTray] Asking trays from a previous service run to exit");
        _pipe.Broadcast(IpcMessage.Create("TRAY_SHUTDOWN_REQUEST"));
    }

    /// <summary>Kills the trays from before this start that did not exit after the hint.</summary>
    private void KillStaleTrayProcesses()
    {
        foreach (var p in StaleTrayProcesses())
        {
            try
            {
                _log.Agent($"[StaleTray] Killing stale tray PID={p.Id}");
                p.Kill();
            }
            catch (Exception ex) { _log.Error($"[StaleTray] kill PID={p.Id} failed: {ex.Message}"); }
        }
    }

    private async Task TryStartBootstrapManagersAsync(string controlPlaneUrl, CancellationToken ct)
    {
        try { await InitializeBootstrapAuthAsync(controlPlaneUrl, ct); }
        catch (Exception ex) { _log.Error($"[Bootstrap] manager start failed: {ex.Message}"); }
    }

    /// <summary>
    /// Enrolls with the code the installer staged, if any. The code is deleted unless the attempt
    /// failed transiently; a code waiting for review is approved in the background, and
    /// WaitForEnrollment picks the saved identity up.
    /// </summary>
    private async Task TryConsumePendingEnrollmentCodeAsync()
    {
        try
        {
            var path = Constants.PendingEnrollmentCodePath;
            var result = await PendingEnrollmentBootstrap.TryConsumeAsync(
                () => PendingEnrollmentCode.Read(path),
                async code =>
                {
                    var manager = new EnrollmentManager(_api);
                    var response = await manager.Enroll(code, _agentVersion);
                    switch (response?.Status)
                    {
                        case null: return EnrollAttemptOutcome.TransientFailure;
                        case "ENROLLED": return EnrollAttemptOutcome.Consumed;
                        case "PENDING_REVIEW":
                            if (!string.IsNullOrEmpty(response.EnrollmentId))
                                _ = manager.WaitForApproval(response.EnrollmentId, CancellationToken.None);
                            return EnrollAttemptOutcome.Consumed;
                        case "ALREADY_ENROLLED": return EnrollAttemptOutcome.AlreadyEnrolled;
                        default: return EnrollAttemptOutcome.InvalidRequest;
                    }
                },
                () => PendingEnrollmentCode.Delete(path));
            _identity = CredentialStore.Load();
            if (result != PendingCodeResult.NoCode)
                _log.Agent($"[Enroll] Pending enrollment code: {result}, enrolled={_identity is not null}");
        }
        catch (Exception ex) { _log.Error($"[Enroll] pending enrollment code failed: {ex.Message}"); }
    }
}
