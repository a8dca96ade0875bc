using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;
using System.Text.Json;
using AppContext = System.AppContext;

namespace AlriVio.Agent.Tray;

/// <summary>
/// Tray client — checks whether the service pipe is connected and
/// falls back to sending heartbeats itself when it is not.
/// </summary>
public class AgentService
{
    private readonly Logger _log = Logger.Instance;
    private readonly ApiClient _api = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly HeartbeatManager _heartbeat;
    private string _agentVersion = "0.60.21";
    private AgentIdentity? _identity;
    private bool _standaloneMode;

    public EnrollmentManager Enrollment { get; }
    public bool IsServiceConnected => Program.Pipe.IsConnected;

    public AgentService()
    {
        _heartbeat = new HeartbeatManager(_api);
        Enrollment = new EnrollmentManager(_api, null, null, null);
        LoadVersion();
    }

    public void Start()
    {
        // Give the pipe server time to be ready (service may be starting)
        Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
        {
            // The mode is chosen only once, after the 2 s delay. A pipe that connects later does
            // not stop standalone heartbeats.
            if (Program.Pipe.IsConnected)
            {
                _log.Agent("Running as tray client (service mode)");
                _standaloneMode = false;
                // Service handles monitoring — tray just displays state
            }
            else
            {
                _log.Agent("Service not available — running standalone (fallback)");
                _standaloneMode = true;
                Task.Run(() => RunStandalone(_cts.Token));
            }
        });
    }

    public void Stop()
    {
        _cts.Cancel();
    }

    // ========================================================================
    // Fallback: standalone mode when service isn't running
    // ========================================================================

    private async Task RunStandalone(CancellationToken ct)
    {
        _identity = CredentialStore.Load();
        if (_identity != null)
        {
            _log.Agent($"Standalone — Agent ID: {_identity.AgentId}");
            await StartMonitoringStandalone(ct);
        }
        else
        {
            _log.Agent("Standalone — not enrolled, waiting...");
            while (!ct.IsCancellationRequested)
            {
                // When Stop() cancels the token, this delay throws OperationCanceledException,
                // which ends the task instead of exiting through the loop condition.
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                _identity = CredentialStore.Load();
                if (_identity != null)
                {
                    _log.Agent("Standalone — enrollment detected");
                    await StartMonitoringStandalone(ct);
                    break;
                }
            }
        }
    }

    private async Task StartMonitoringStandalone(CancellationToken ct)
    {
        // Guards direct calls. Both callers only reach here with a loaded identity.
        if (_identity == null) return;

        // Initial heartbeat
        await _heartbeat.SendHeartbeat(_identity, _agentVersion, HeartbeatLevel.Light);

        // The full Inventory report runs without being awaited, so the main loop starts without waiting
        // for it.
        _ = Task.Run(() => _heartbeat.SendHeartbeat(_identity, _agentVersion, HeartbeatLevel.Inventory), ct);

        // Main loop
        await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        // beatCount counts from 1, so the first Full is sent on beat 10, not immediately.
        int beatCount = 0;
        while (!ct.IsCancellationRequested)
        {
            beatCount++;
            HeartbeatLevel level;
            // Beats are 30 s apart, so Inventory comes every 120th beat (60 min), Full every 10th
            // (5 min) and Light otherwise. 120 is tested first because it is also a multiple of 10.
            // Extended lands on beats 57, 117, 177…, which are never multiples of 10, so Extended
            // never displaces Full or Inventory.
            if (beatCount % 120 == 0) level = HeartbeatLevel.Inventory;
            else if (beatCount % 60 == 57) level = HeartbeatLevel.Extended;
            else if (beatCount % 10 == 0) level = HeartbeatLevel.Full;
            else level = HeartbeatLevel.Light;

            await _heartbeat.SendHeartbeat(_identity, _agentVersion, level);
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        }
    }

    private void LoadVersion()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "version.json");
            if (File.Exists(path))
            {
                var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A missing "version" property throws and is swallowed below. A null value falls
                // back too. Either way the built-in default is kept.
                _agentVersion = doc.RootElement.GetProperty("version").GetString() ?? _agentVersion;
            }
        }
        catch { }
    }
}
