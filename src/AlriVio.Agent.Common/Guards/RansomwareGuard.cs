using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriVio.Agent.Common.NetworkExfil;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Main Ransomware Guard orchestrator. Creates and manages all subsystems:
/// Event Bus, Scoring Engine, Response Engine, Canary Files, Bulk Change Detector,
/// VSS Protector, File Integrity Monitor, Network Monitor.
/// </summary>
public sealed class RansomwareGuard : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    private readonly string _agentId;
    private readonly ApiClient? _apiClient;

    // Mutable so ApplyConfigUpdate and HotReload can reload the config without a process restart.
    private GuardConfig _config;
    private GuardEventBus? _eventBus;
    private GuardEventLog? _eventLog;
    private ScoringEngine? _scoringEngine;
    private ResponseEngine? _responseEngine;
    private CanaryManager? _canaryManager;
    private BulkChangeDetector? _bulkDetector;
    private VssProtector? _vssProtector;
    private FileIntegrityMonitor? _fimMonitor;
    private NetworkMonitor? _networkMonitor;
    private NetworkExfilDetector? _networkExfil;
    private NetworkExfilConfig? _exfilConfig;
    private CloudSyncFolderWatcher? _cloudSync;
    private System.Threading.Timer? _cloudSyncTimer;
    private DefenderTamperDetector? _defenderTamper;
    private EtwFileIoMonitor? _etwMonitor;
    private System.Threading.Timer? _tamperTimer;
    private volatile bool _disposed;
    private volatile bool _running;

    /// <summary>Callback set by AgentService to send IPC responses from Guard results.</summary>
    public Action<string, object>? OnSendIpc { get; set; }

    /// <summary>The current guard configuration.</summary>
    public GuardConfig Config => _config;

    public RansomwareGuard(GuardConfig config, ApiClient? apiClient = null)
    {
        _config = config;
        _apiClient = apiClient;
        // Loaded once, at construction. If the agent enrolls after this, the guard cannot start
        // until it is rebuilt.
        _agentId = CredentialStore.Load()?.AgentId ?? "";
    }

    /// <summary>
    /// Start all Guard subsystems. Requires an enrolled agent identity.
    /// </summary>
    public void Start()
    {
        if (_running) return;
        // Without an agent ID, nothing is created. Subsystem fields stay null and status reports
        // every component as "off".
        if (string.IsNullOrEmpty(_agentId))
        {
            Log.Error("RansomwareGuard: cannot start — no agentId (not enrolled)");
            return;
        }

        Log.Agent("RansomwareGuard: starting...");

        // 1. Create event bus + event log
        _eventBus = new GuardEventBus();
        _eventLog = new GuardEventLog();
        _eventLog.Load();

        // 2. Create subsystem components
        // CFA whitelist = agent itself only (no exclude folders — too many apps still write .txt)
        var ownPid = Environment.ProcessId;

        // Cloud-sync folder awareness (OneDrive/Dropbox/Google Drive). Built first so its roots and
        // cloud-path predicate are available to the BulkChangeDetector and EtwFileIoMonitor.
        _cloudSync = new CloudSyncFolderWatcher(null);
        // Must run before the bulk detector and ETW monitor are wired, because both consume the
        // roots and IsCloudPath.
        _cloudSync.Refresh();

        _scoringEngine = new ScoringEngine(_eventBus, _config, _eventLog, ownPid);
        _responseEngine = new ResponseEngine(_config, _eventLog, ownPid);
        // This copies the current delegate. If OnSendIpc is set after Start, the response engine
        // keeps the old value until the next Start.
        _responseEngine.OnSendIpc = OnSendIpc;
        _responseEngine.OnForensicReportReady = report =>
        {
            if (_apiClient == null || string.IsNullOrEmpty(_agentId)) return;
            // Identity is reloaded at report time, so the current access token is used instead of
            // the one held at construction.
            var identity = CredentialStore.Load();
            if (identity == null) return;
            _ = Task.Run(async () =>
            {
                try { await _apiClient.ReportGuardForensic(_agentId, identity.AccessToken, report); }
                catch (Exception ex) { Log.Error($"Guard forensic report upload failed: {ex.Message}"); }
            });
        };
        // Connects scoring to response. It must be set before the scoring engine starts, or early
        // verdicts would have no handler.
        _scoringEngine.OnResponseNeeded = (action, score) =>
            _responseEngine.Execute(action, score);

        // 3. Start pipeline
        _scoringEngine.Start();
        _responseEngine.Start();

        // 4. Start subsystems (each independent, failure = graceful degradation)
        // BulkChange detector authoritative source
        var maintenanceProbe = new MaintenanceWindowProbe();
        // The maintenance probe is passed as a delegate, so the window is evaluated on each check
        // and not fixed at startup.
        _bulkDetector = new BulkChangeDetector(_eventBus, null, maintenanceProbe.IsActive);
        _bulkDetector.Start(_config.MonitoredFolders, _config.MonitorNetworkDrives);
        _bulkDetector.Tracker.SlowBurn.Enforce = _config.SlowBurnEnforce;
        _bulkDetector.Tracker.IsCloudPath = _cloudSync.IsCloudPath;

        // ETW — secondary optional (rich event data, graceful degradation if no admin). ownPid forwarded
        // so the app's own writes are excluded.
        _etwMonitor = new EtwFileIoMonitor(_bulkDetector.Tracker, _config.MonitoredFolders, ownPid);
        // The ETW monitor acts as the PID resolver for file events. It is attached before ETW
        // starts so the first events can be attributed.
        _bulkDetector.SetPidResolver(_etwMonitor);
        _etwMonitor.Start();

        // 4c: cloud-aware watcher extension — wire discovered roots after construction.
        // The periodic refresh below picks up newly-appeared sync roots.
        foreach (var root in _cloudSync.Roots)
        {
            _bulkDetector.AddWatcher(root);
        }
        _etwMonitor.AddScopeRoots(_cloudSync.Roots);

        // The first refresh happens after one hour. Roots that appear later are added to the ETW
        // scope only, not to the bulk detector's watchers.
        _cloudSyncTimer = new System.Threading.Timer(_ =>
        {
            try
            {
                _cloudSync.Refresh();
                _etwMonitor.AddScopeRoots(_cloudSync.Roots);
            }
            catch { }
        }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));

        _exfilConfig = new NetworkExfilConfig
        {
            Enforce = _config.NetworkExfilEnforce,
            WhitelistIps = _config.WhitelistIps
        };
        _networkExfil = new NetworkExfilDetector(_eventBus, ownPid, _etwMonitor.ResolveProcInfo, _exfilConfig);
        // Argument order differs between the event (pid, ip, bytes, port) and RecordSend (pid, ip,
        // port, bytes). Keep the mapping in line with both signatures.
        _etwMonitor.OnTcpSend += (pid, ip, bytes, port) => _networkExfil.RecordSend(pid, ip, port, bytes, DateTime.UtcNow);

        _vssProtector = new VssProtector(_eventBus);
        _vssProtector.Start();

        _fimMonitor = new FileIntegrityMonitor(_eventBus);
        _fimMonitor.Start();

        _networkMonitor = new NetworkMonitor(_eventBus, _networkExfil);
        _networkMonitor.Start();

        _defenderTamper = new DefenderTamperDetector(_eventBus, ownPid);
        _defenderTamper.Start();
        // Note: the WMI process watcher (ProcessStartWatcher) is not started here.

        // 3. Cancel pending cleanup before deploying
        _canaryManager?.CancelCleanup();

        // 4. Deploy / refresh canary files (also serves as post-restart verification)
        _canaryManager = new CanaryManager(_agentId);
        // Canary events bypass the bus and go straight to scoring.
        _canaryManager.OnCanaryEvent = evt => _scoringEngine.ProcessCanaryEvent(evt);
        // Agentless canaries are seeded from the ETW monitor rather than the filesystem.
        _canaryManager.EtwMonitor = _etwMonitor;
        // Corroboration probe: an absent canary is only confirmed when bulk/VSS telemetry is recent.
        _canaryManager.CorroborationProbe = () => _scoringEngine.HasRecentBulkOrVss(seconds: 15);
        // A failed migration is logged but does not block Deploy.
        try { _canaryManager.MigrateLegacy(); } catch (Exception ex) { Log.Error($"RansomwareGuard: legacy migrate error: {ex.Message}"); }
        _canaryManager.Deploy();

        // 5. Start watching canary folders (FileSystemWatcher)
        _canaryManager.StartWatching();

        // 6. Save config and apply ACL
        _config.Save();
        // ACLs are applied after Save so they cover the file as just written.
        _config.ApplyAcl();

        // 7. Start tamper detection timer
        _tamperTimer = new System.Threading.Timer(_ => TamperCheck(), null,
            TimeSpan.FromSeconds(Constants.GuardTamperCheckIntervalSec), TimeSpan.FromSeconds(Constants.GuardTamperCheckIntervalSec));

        // Set last. If any step above throws, _running stays false and a later Start rebuilds the
        // subsystems.
        _running = true;
        Log.Agent("RansomwareGuard: started successfully");
    }

    /// <summary>Stop all Guard subsystems gracefully.</summary>
    public void Stop()
    {
        if (!_running) return;
        // Cleared first, so TamperCheck ticks still in flight return early.
        _running = false;

        Log.Agent("RansomwareGuard: stopping...");

        _tamperTimer?.Dispose();
        _tamperTimer = null;

        // Cleanup canary files (5s delay), stop watchers first
        _canaryManager?.StopWatching();
        _bulkDetector?.Stop();
        _vssProtector?.Stop();
        _fimMonitor?.Stop();
        _networkMonitor?.Stop();
        _cloudSyncTimer?.Dispose();
        _cloudSyncTimer = null;
        _defenderTamper?.Stop();
        _etwMonitor?.Stop();
        _scoringEngine?.Stop();
        _responseEngine?.Stop();
        _eventBus?.Stop();
        _eventLog?.Persist();
        // Cleanup last so file deletions don't trigger re-score pipeline
        _canaryManager?.ScheduleCleanup(5);

        Log.Agent("RansomwareGuard: stopped");
    }

    /// <summary>
    /// Apply config changes at runtime. Reloads the config; when the changed keys require a
    /// cold reload:
    ///
    /// - MonitoredFolders changes (without Enabled): watchers are added/removed in place.
    /// - Enabled true/false transitions: clean Start/Stop through the public API.
    /// - Any other change: Stop + Start.
    /// </summary>
    public void ApplyConfigUpdate(Dictionary<string, object> changes)
    {
        var oldConfig = _config;
        // The file is reloaded, not the change dictionary, so the new values come from disk. The
        // keys only decide how to apply them.
        _config = GuardConfig.Load();

        var requiresColdReload = GuardConfig.RequiresColdReload(changes.Keys);

        if (requiresColdReload)
        {
            // MonitoredFolders additions/removals — watchers are hot-updated via AddWatcher/RemoveWatcher.
            if (changes.ContainsKey("MonitoredFolders") &&
                !changes.ContainsKey("Enabled"))
            {
                var oldFolders = oldConfig.MonitoredFolders;
                var newFolders = _config.MonitoredFolders;
                // These are set differences on the folder lists. An unchanged folder keeps its
                // existing watcher.
                var removed = oldFolders.Except(newFolders).ToList();
                var added = newFolders.Except(oldFolders).ToList();
                foreach (var removedFolder in removed)
                    _bulkDetector?.RemoveWatcher(removedFolder);
                foreach (var addedFolder in added)
                    _bulkDetector?.AddWatcher(addedFolder);
            }
            else if (changes.ContainsKey("Enabled"))
            {
                if (_config.Enabled && !_running)
                {
                    Start();
                    return;
                }
                // If Enabled appears in the changes but already matches the running state, nothing
                // is restarted.
                if (!_config.Enabled && _running)
                {
                    Stop();
                    return;
                }
            }
            else
            {
                // Other config changes (thresholds, weights, intervals, IPs) need a
                // cold restart to rebuild subsystems.
                Stop();
                // Start creates new instances without disposing the stopped ones. Their Dispose
                // only runs on the instances left at final Dispose.
                if (_config.Enabled)
                    Start();
            }
        }
    }

    /// <summary>
    /// Reload config and apply the slow-burn and network-exfil enforce flags and whitelist IPs
    /// to the running subsystems without a restart.
    /// </summary>
    public void HotReload()
    {
        // Other changed values are loaded into _config but take effect only at the next Start.
        _config = GuardConfig.Load();
        if (_bulkDetector != null)
            _bulkDetector.Tracker.SlowBurn.Enforce = _config.SlowBurnEnforce;
        if (_exfilConfig != null)
        {
            _exfilConfig.Enforce = _config.NetworkExfilEnforce;
            _exfilConfig.WhitelistIps = _config.WhitelistIps;
        }
    }

    /// <summary>Build status payload for manager reporting.</summary>
    public GuardStatusData GetStatus()
    {
        var now = DateTime.UtcNow;
        // Capped at 500 entries. Counts and alerts cover at most these, even if more events
        // occurred in the window.
        var recent = _eventLog?.GetRecent(Constants.GuardEventLogMaxEntries);
        return new GuardStatusData
        {
            Enabled = _config.Enabled,
            Status = GetOverallStatus(),
            Components = new Dictionary<string, string>
            {
                ["canary"] = _canaryManager != null ? "ok" : "off",
                ["bulk"] = _bulkDetector != null ? "ok" : "off",
                ["vss"] = _vssProtector?.OverallStatus ?? "off",
                ["fim"] = _fimMonitor != null ? "ok" : "off",
                ["network"] = _networkMonitor != null ? "ok" : "off",
                ["exfil"] = _networkExfil != null ? "ok" : "off",
                ["cloudsync"] = _cloudSync != null ? "ok" : "off",
                ["defender"] = _defenderTamper != null ? "ok" : "off",
                ["etw"] = _etwMonitor?.IsRunning == true ? "ok" : "off"
            },
            CanaryCount = _canaryManager?.CanaryCount ?? 0,
            EventsLast5Min = recent?.Count(e => (now - e.Timestamp).TotalMinutes < 5) ?? 0,
            RecentAlerts = BuildRecentAlerts(recent, now, _config.ThresholdMed)
        };
    }

    /// <summary>Most-recent actionable guard events (score >= thresholdMed, last 30 min) as a
    /// capped array — lets the manager surface WHAT triggered without polling the event log.</summary>
    internal static List<object> BuildRecentAlerts(List<GuardLogEntry>? recent, DateTime now, int thresholdMed)
    {
        // A null log yields an empty list, not null, so recent_alerts is still written.
        return recent
            ?.Where(e => (now - e.Timestamp).TotalMinutes < 30 &&
                         e.Score >= thresholdMed &&
                         (e.Action == "alert" || e.Action == "suspend" || e.Action == "kill"))
            .OrderByDescending(e => e.Timestamp) // recency-first: load-bearing with the cap below
            .Take(20)
            .Cast<object>()
            .ToList()
            ?? new List<object>();
    }

    private string GetOverallStatus()
    {
        // This check comes first, so a stopped guard reports "disabled" even when learning mode is
        // configured.
        if (!_running) return "disabled";
        if (_config.LearningMode) return "learning";
        if (_vssProtector?.OverallStatus == "degraded") return "degraded";
        return "active";
    }

    /// <summary>
    /// Periodic tamper check — every 60s.
    /// Detects if config was modified externally (bypassing agent commands).
    /// </summary>
    private void TamperCheck()
    {
        if (_disposed || !_running) return;

        try
        {
            var currentConfig = GuardConfig.Load();
            // Only a change from enabled to disabled is treated as tamper. Other external edits to
            // the file are ignored.
            if (_config.Enabled && !currentConfig.Enabled)
            {
                Log.Agent("RansomwareGuard: tamper detected — Enabled flag was changed externally, restoring");
                // Writes the in-memory config back over the external change. It does not reload
                // any other edited values.
                _config.Save(); // Re-apply our config
                OnSendIpc?.Invoke("GUARD_TAMPER_DETECTED", new { reason = "config_disabled" });
            }
        }
        catch (Exception ex)
        {
            Log.Error($"RansomwareGuard: tamper check failed: {ex.Message}");
        }
    }

    /// <summary>Persist event log if enough time has elapsed since last persist.</summary>
    public void PersistEventLog() => _eventLog?.PersistIfDue();

    /// <summary>Force event log persist (e.g., on shutdown or major event).</summary>
    public void FlushEventLog() => _eventLog?.Persist();

    /// <summary>User clicked Resume from notification — clears the daily kill-safety cap for the process.</summary>
    public void HandleResume(int pid) => _responseEngine?.HandleResume(pid);

    /// <summary>Manager-driven terminate of a process the guard flagged but did not auto-kill;
    /// handled by the response engine.</summary>
    public void HandleKill(int pid) => _responseEngine?.HandleKill(pid);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop runs before Dispose so that canary cleanup is scheduled and the event log is
        // persisted first.
        Stop();
        _canaryManager?.Dispose();
        _bulkDetector?.Dispose();
        _vssProtector?.Dispose();
        _fimMonitor?.Dispose();
        _networkMonitor?.Dispose();
        _defenderTamper?.Dispose();
        _etwMonitor?.Dispose();
        _scoringEngine?.Dispose();
        _responseEngine?.Dispose();
        _eventBus?.Dispose();
    }
}

/// <summary>Status payload for manager reporting.</summary>
public class GuardStatusData
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "disabled";
    [JsonPropertyName("components")] public Dictionary<string, string> Components { get; set; } = new();
    [JsonPropertyName("canary_count")] public int CanaryCount { get; set; }
    [JsonPropertyName("events_last_5min")] public int EventsLast5Min { get; set; }
    /// <summary>Recent actionable events (score >= ThresholdMed) surfaced so the manager can show
    /// WHAT triggered without polling — additive/optional.</summary>
    [JsonPropertyName("recent_alerts")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<object>? RecentAlerts { get; set; }
}
