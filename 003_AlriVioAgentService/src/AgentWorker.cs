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

    // Guards WaitForEnrollment → RunMonitoringLoop against being invoked twice.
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

    // ── NATS transport — canonical ops command path (v0.8.4 cutover) ──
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
    /// Two paths lead to RunMonitoringLoop: an identity already on disk, or WaitForEnrollment
    /// polling until one appears. Each path starts the bootstrap managers before monitoring.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.Agent($"Service started  |  v{_agentVersion}");
        _log.Agent($"Control plane    |  {CredentialStore.GetControlPlaneUrl()}");

        // Boot ring buffer
        _log.Agent($"{AlriVio.Agent.Common.Diagnostics.DiagnosticsCodes.ServiceBootRingBuffer} drained {AlriVio.Agent.Common.Diagnostics.EarlyBootRingBuffer.Count} early-boot diagnostic entries");

        _retention.Initialize();
        // The sweep runs once at startup; later sweeps go through RunRetentionCycleAsync.
        _retention.RunNow(); // initial sweep

        // Start the liveness watchdog on its own OS thread so thread-pool
        // starvation stays observable.
        LivenessWatchdog.Start(_log);

        // A failure to clean up the old update backup must not stop the service from starting, so
        // every exception is dropped.
        try { _autoUpdate.CleanupOldBackup(); } catch { }

        // Sync registry version
        SyncRegistryVersion();

        // Check enrollment
        _identity = CredentialStore.Load();
        if (_identity is null)
        {
            _log.Agent("No enrollment found — waiting for setup");
            // The status is broadcast before enrollment so the tray can show the unenrolled state.
            // The branding fetch returns early here because there is no identity yet.
            BroadcastStatus();
            _ = FetchBrandingAsync();
            await WaitForEnrollment(ct);
            // WaitForEnrollment runs the monitoring loop itself once enrollment lands, so
            // ExecuteAsync must not go on to a second loop.
            return;
        }
        _log.Agent($"Enrolled as Agent ID: {_identity.AgentId}");

        // Set up bootstrap-identity managers
        await TryStartBootstrapManagersAsync(CredentialStore.GetControlPlaneUrl(), ct);

        BroadcastStatus();
        // Branding may be empty here because the agent was just enrolled and
        // still waiting for its first heartbeat — the Org assignment that
        // populates `portalUserEmail` lands on that response. RunMonitoringLoop
        // fetches again at the end so the cached payload catches up.
        _ = FetchBrandingAsync();

        await RunMonitoringLoop(ct);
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

            await Task.Delay(5000, ct);
        }
    }

    /// <summary>
    /// Shutdown order: timers and events first, then the local managers and the pipe, then remote
    /// sessions, then the NATS transport, heartbeat and credentials refresh, and the raw heartbeat
    /// connection last. Each step catches its own errors so one failure cannot skip the rest.
    /// </summary>
    public override async Task StopAsync(CancellationToken ct)
    {
        _log.Agent("Service stopped");
        _retentionTimer?.Dispose();

        // Stop power event monitoring
        if (_powerEventHandler is not null)
        {
            // Unsubscribing from the static SystemEvents event stops it keeping this instance
            // alive and calling into it after shutdown.
            SystemEvents.PowerModeChanged -= _powerEventHandler;
            _powerEventHandler = null;
        }
        _guard?.Stop();
        _patchManager.Stop();
        _backup.Stop();
        _pipe.Stop();
        try { if (_cmdWs is not null) await _cmdWs.DisconnectAsync(ct);
        } catch (Exception ex) { _log.Debug($"Background task failed in StopAsync: {ex}"); }

        // ── Stop remote sessions and release any orphaned input block ──
        // Best-effort; never lets a cleanup IPC failure abort the rest of
        // graceful shutdown.
        try { await StopRemoteSessionsAndBlockOrphanActiveMlAsync("service-shutdown"); }
        catch (Exception ex) { _log.Debug($"Graceful drain failed (non-fatal): {ex.Message}"); }

        // ── Graceful drain of the NATS transport ──
        if (_natsTransport is not null)
        {
            try { await _natsTransport.StopAsync(); }
            catch (Exception ex) { _log.Debug($"[nats-transport] graceful drain failed: {ex.Message}"); }
        }
        if (_natsHeartbeat is not null)
        {
            try { await _natsHeartbeat.StopAsync(); }
            catch (Exception ex) { _log.Debug($"[nats-heartbeat] graceful drain failed: {ex.Message}"); }
        }
        if (_natsCredsRefresh is not null)
        {
            try { _natsCredsRefresh.Dispose(); } catch { }
            _natsCredsRefresh = null;
        }
        // Dispose the heartbeat manager and close the raw heartbeat NATS connection.
        if (_heartbeat is not null)
        {
            try { _heartbeat.Dispose(); }
            catch (Exception ex) { _log.Debug($"[heartbeat] dispose failed: {ex.Message}"); }
        }
        if (_natsHeartbeatConn is not null)
        {
            // Closed only after the heartbeat publisher and manager are stopped, since both may
            // still use this connection.
            try { await _natsHeartbeatConn.DisposeAsync(); }
            catch (Exception ex) { _log.Debug($"[nats-heartbeat] dispose failed: {ex.Message}"); }
        }

        await base.StopAsync(ct);
    }

}
