using System.Text.Json;
using AlriVio.Agent.Common.Collectors;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Sends a heartbeat (light / full / extended / inventory / daily) to the server
/// over the NATS ops lane via <see cref="NatsEventPublisher.PublishTelemetryAsync"/>.
/// An additional WebSocket copy is sent only when explicitly enabled through
/// the environment.
///
/// The payload is assembled here in common code. Guard posture and patch
/// posture are injected as <see cref="Func{TResult}"/> providers. Cadence
/// (jitter, gating, periodic loops) lives with the caller; this class is the
/// heartbeat wire-format only.
/// </summary>
public class HeartbeatManager : IDisposable
{
    private readonly AlertEvaluator _alertEvaluator;
    private int _inProgress;
    private int _telemetryCounter;
    private CommandWebSocketManager? _cmdWs;
    private SecurityData? _lastSecurity;
    private BridgeData? _lastBridge;

    /// <summary>
    /// Supplies the <c>guardStatus</c> heartbeat block (null = no guard posture,
    /// e.g. headless / provider not wired). Invoked under the light+ gate; a
    /// provider exception is swallowed and simply omits the block for that cycle.
    /// </summary>
    public Func<Guards.GuardStatusData>? GuardStatusProvider { get; set; }
    /// <summary>
    /// Supplies the <c>patchStatus</c> heartbeat block (null = no patch posture
    /// available, e.g. headless / provider not wired). Invoked under the
    /// full+ gate; a provider exception is swallowed and simply omits the block
    /// for that cycle.
    /// </summary>
    public Func<PatchStatusData>? PatchStatusProvider { get; set; }

    private readonly Logger _log = Logger.Instance;
    private readonly MetricsSampler _sampler = new();
    // Last time we (re)fetched the server alert-threshold overrides.
    // Bounds GetAlertThresholdsAsync to at most once per 5 minutes.
    private DateTime _lastThresholdFetchUtc = DateTime.MinValue;

    // The ApiClient parameter is retained for the existing call site but is not
    // stored or used.
    public HeartbeatManager(ApiClient api)
    {
        _alertEvaluator = new AlertEvaluator();
    }

    // WebSocket used for the optional, environment-gated heartbeat copy.
    public void SetWebSocket(CommandWebSocketManager cmdWs)
    {
        _cmdWs = cmdWs;
    }

    public void Dispose() => _sampler.Dispose();

    /// <summary>
    /// Collect the payload for the requested level and publish it over the NATS
    /// ops lane (<see cref="NatsEventPublisher.PublishTelemetryAsync"/>).
    /// </summary>
    public async Task SendHeartbeat(AlriVio.Agent.Core.Models.AgentIdentity identity, string agentVersion, HeartbeatLevel level)
    {
        // This is an atomic claim. If a previous send has not finished, this tick is dropped
        // rather than queued, so heartbeats never overlap or pile up.
        if (Interlocked.CompareExchange(ref _inProgress, 1, 0) != 0)
            return; // previous heartbeat still in flight — drop this tick

        try
        {
            await SendHeartbeatInternal(identity, agentVersion, level);
        }
        finally
        {
            // The flag is released in finally, so a faulted send cannot block every later
            // heartbeat.
            Interlocked.Exchange(ref _inProgress, 0);
        }
    }

    private async Task SendHeartbeatInternal(AlriVio.Agent.Core.Models.AgentIdentity identity, string agentVersion, HeartbeatLevel level)
    {
        var payload = new Dictionary<string, object?>
        {
            ["agentVersion"] = agentVersion,
            ["hostname"] = Environment.MachineName,
            ["reportType"] = level switch
            {
                HeartbeatLevel.Light => "light",
                HeartbeatLevel.Full => "full",
                HeartbeatLevel.Extended => "full",
                HeartbeatLevel.Inventory => "inventory",
                HeartbeatLevel.Daily => "inventory",
                _ => "light"
            },
            ["capabilities"] = Constants.AgentCapabilities,
            ["platform"] = "windows",
            ["agentVariant"] = "full",
            ["isServer"] = false,
        };

        // Consent state — always emitted.
        // policyOverride valid ⇒ present; absent or revoked ⇒ explicit {"valid":false}.
        // consentPreferences = the Consent Board's read-only view.
        try
        {
            var localPol = LocalPolicyOverride.Load();
            if (localPol?.OverrideActive == true)
            {
                payload["localPolicyOverride"] = new
                {
                    valid = true,
                    mode = localPol.Mode,
                    reason = localPol.Reason,
                    setByUser = localPol.SetByUser,
                    setByUserId = localPol.SetByUserId,
                    setAt = localPol.SetAt,
                    expiresAt = localPol.ExpiresAt,
                };
            }
            else
            {
                payload["localPolicyOverride"] = new { valid = false };
            }

            // A failure here leaves localPolicyOverride set while consentPreferences is absent,
            // because both share one try block.
            var consent = ConsentPreferences.Load();
            payload["consentPreferences"] = new
            {
                allowedSessionTypes = new List<string>(consent.RememberSessionType.Keys),
                allowedOperatorsCount = consent.AllowedOperators.Count,
                oldestTimestamp = consent.OldestTimestamp(),
            };
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"Consent state heartbeat extension failed: {ex.Message}");
        }

        MetricsData? metrics = null;
        // Light metrics always — never throws (0/defaults on zero samples).
        try
        {
            var agg = _sampler.GetAggregated();
            metrics = SystemInfoCollector.CollectLightMetrics(agg);
            payload["metrics"] = metrics;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"Light metrics failed: {ex.Message}");
        }

        // --- Full: top processes ---
        if (level == HeartbeatLevel.Full)
        {
            try
            {
                _log.Heartbeat("collecting processes...");
                payload["processes"] = ProcessCollector.CollectTopProcesses(15);
            }
            catch (Exception ex) { _log.Error($"Processes failed: {ex.Message}"); }
        }

        // --- Extended: systemInfo + DiskHealth bridge ---
        if (level == HeartbeatLevel.Extended)
        {
            try
            {
                _log.Heartbeat("collecting systemInfo...");
                payload["systemInfo"] = SystemInfoCollector.CollectSystemInfo(agentVersion);
            }
            catch (Exception ex) { _log.Error($"SystemInfo failed: {ex.Message}"); }

            try
            {
                _log.Heartbeat("collecting disk health...");
                var bridge = DiskHealthCollector.CollectBridgeData();
                payload["bridge"] = bridge;
                // The last bridge and security data are kept across cycles, so alerts on light
                // cycles are evaluated against the most recent inventory or extended results.
                _lastBridge = bridge;
            }
            catch (Exception ex) { _log.Error($"DiskHealth failed: {ex.Message}"); }
        }

        // --- Inventory tier: software + security + systemInfo + DiskHealth ---
        if (level == HeartbeatLevel.Inventory)
        {
            try
            {
                _log.Heartbeat("collecting software inventory...");
                var software = SoftwareCollector.CollectInstalledSoftware();
                payload["software"] = software;
                _log.Heartbeat($"software: {software.Count} entries");
            }
            catch (Exception ex) { _log.Error($"Software failed: {ex.Message}"); }

            try
            {
                _log.Heartbeat("collecting security state...");
                var security = SecurityCollector.CollectSecurityState();
                payload["security"] = security;
                _lastSecurity = security;
            }
            catch (Exception ex) { _log.Error($"Security failed: {ex.Message}"); }

            try
            {
                _log.Heartbeat("collecting systemInfo (inventory)...");
                payload["systemInfo"] = SystemInfoCollector.CollectSystemInfo(agentVersion);
            }
            catch (Exception ex) { _log.Error($"SystemInfo failed: {ex.Message}"); }

            try
            {
                _log.Heartbeat("collecting disk health (inventory)...");
                var bridge = DiskHealthCollector.CollectBridgeData();
                payload["bridge"] = bridge;
                _lastBridge = bridge;
            }
            catch (Exception ex) { _log.Error($"DiskHealth failed: {ex.Message}"); }
        }

        // --- Daily tier: software + security + systemInfo (no DiskHealth) ---
        if (level == HeartbeatLevel.Daily)
        {
            try
            {
                _log.Heartbeat("collecting software inventory (daily)...");
                var software = SoftwareCollector.CollectInstalledSoftware();
                payload["software"] = software;
            }
            catch (Exception ex) { _log.Error($"Software failed: {ex.Message}"); }

            try
            {
                _log.Heartbeat("collecting security state (daily)...");
                var security = SecurityCollector.CollectSecurityState();
                payload["security"] = security;
                _lastSecurity = security;
            }
            catch (Exception ex) { _log.Error($"Security failed: {ex.Message}"); }

            try
            {
                _log.Heartbeat("collecting systemInfo (daily)...");
                payload["systemInfo"] = SystemInfoCollector.CollectSystemInfo(agentVersion);
            }
            catch (Exception ex) { _log.Error($"SystemInfo failed: {ex.Message}"); }
        }

        // --- Guard posture (light+) ---
        // null/throw ⇒ omit the guardStatus block.
        if (level >= HeartbeatLevel.Light && GuardStatusProvider != null)
        {
            try { payload["guardStatus"] = GuardStatusProvider(); }
            catch { }
        }

        // --- Patch posture (full+) ---
        // null/throw ⇒ omit the patchStatus block.
        if (level >= HeartbeatLevel.Full && PatchStatusProvider != null)
        {
            try
            {
                var ps = PatchStatusProvider();
                if (ps != null) payload["patchStatus"] = ps;
            }
            catch { }
        }

        // Refresh the server alert-threshold overrides over NATS at most once
        // every 5 minutes, never on every heartbeat. Failure keeps the defaults.
        if ((DateTime.UtcNow - _lastThresholdFetchUtc).TotalMinutes >= 5)
        {
            // The timestamp is updated before the request, so a failing or slow fetch waits out
            // the full 5 minutes before it is retried, rather than being retried on every
            // heartbeat.
            _lastThresholdFetchUtc = DateTime.UtcNow;
            try
            {
                // This call is awaited while the in-progress flag is held, so it can delay the
                // heartbeat by up to its 5-second timeout.
                var json = await NatsRequestReplyClient.GetAlertThresholdsAsync(TimeSpan.FromSeconds(5));
                _alertEvaluator.ApplyThresholdsJson(json);
            }
            catch (Exception ex)
            {
                _log.Error($"Alert thresholds refresh failed: {ex.Message}");
            }
        }

        // Evaluate anomaly alerts against current thresholds + latest security/bridge.
        if (metrics != null)
        {
            try
            {
                var alerts = _alertEvaluator.Evaluate(metrics, _lastSecurity, _lastBridge);
                if (alerts.Count > 0) payload["alerts"] = alerts;
            }
            catch (Exception ex) { _log.Error($"Alert evaluation failed: {ex.Message}"); }
        }

        // --- Publish over the NATS ops lane ---
        try
        {
            // The publish failure is logged, not rethrown, so the WebSocket copy is still
            // attempted.
            string json = System.Text.Json.JsonSerializer.Serialize(payload);
            await NatsEventPublisher.PublishTelemetryAsync(
                Alrivio.Agent.V1.TelemetryKind.Heartbeat, json);
            int cpu = metrics?.CpuUsagePercent ?? 0;
            int mem = metrics?.MemoryUsagePercent ?? 0;
            _log.Heartbeat($"{level.ToString().ToLower()} — CPU: {cpu}%, MEM: {mem}% (NATS)");
        }
        catch (Exception ex) { _log.Error($"NATS heartbeat publish failed: {ex.Message}"); }

        // --- Optional WebSocket copy, enabled via environment variable ---
        if (Environment.GetEnvironmentVariable("ALRIVIO_WS_HEARTBEAT_ENABLED") == "true"
            && _cmdWs != null && _cmdWs.IsConnected)
        {
            string wsType = level switch
            {
                HeartbeatLevel.Light => "heartbeat_light",
                HeartbeatLevel.Full => "heartbeat_full",
                HeartbeatLevel.Extended => "heartbeat_extended",
                HeartbeatLevel.Inventory => "heartbeat_inventory",
                HeartbeatLevel.Daily => "heartbeat_inventory",
                _ => "heartbeat_light"
            };
            try
            {
                await _cmdWs.SendAsync(wsType, payload, CancellationToken.None);
            }
            catch (Exception ex) { _log.Error($"Heartbeat WS send failed: {ex.Message}"); }
        }

        _telemetryCounter++;
    }
}
