using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Alerts;

/// <summary>
/// Threshold-based alerting that fires on persistent infrastructure issues
/// rather than every single heartbeat. Uses a state machine per alert type:
///
///   NORMAL → ALERTING → FIRED → SUPPRESSED → NORMAL
///
/// FIRED means "report this to the console." SUPPRESSED happens automatically
/// after an alert is emitted so the same issue doesn't spam. After the metric
/// recovers, the suppression lifts after a recovery period.
/// </summary>
public sealed class AlertEvaluator
{
    private readonly IPlatformLogger _logger;

    public AlertEvaluator(IPlatformLogger logger) => _logger = logger;

    // ----- configuration (overridable from server) -----

    /// <summary>
    /// Update thresholds pushed by the server. The new values take effect
    /// on the next Evaluate.
    /// </summary>
    public void SetThresholds(AlertThresholds thresholds)
    {
        _thresholds = thresholds;
        _logger.Info("alerts", $"thresholds updated cpu={thresholds.CpuPercent}% ram={thresholds.RamPercent}% disk={thresholds.DiskPercent}% temp={thresholds.TempCelsius}°C batt={thresholds.BatteryHealthPercent}% sustainedSecs={thresholds.SustainedSeconds}");
    }

    public AlertThresholds CurrentThresholds => _thresholds;
    private AlertThresholds _thresholds = AlertThresholds.Defaults;

    private readonly Dictionary<string, AlertState> _states = new Dictionary<string, AlertState>(StringComparer.Ordinal);

    // ----- public entry point -----

    /// <summary>
    /// Evaluate a metrics snapshot. Returns any new alerts that should be
    /// emitted to the console.
    /// </summary>
    public IReadOnlyList<AlertEvent> Evaluate(
        MetricsPayload? metrics,
        SecuritySnapshot? security,
        IReadOnlyList<DiskPayload>? disks,
        BatteryPayload? battery,
        DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var alerts = new List<AlertEvent>();

        // --- Heartbeat-level metrics ---
        if (metrics is not null)
        {
            // CPU and RAM wait for SustainedSeconds; disk, temperature and battery pass 0 and fire
            // on the second sample at or above the threshold.
            EvaluateThreshold("CPU_HIGH", metrics.CpuMaxPct, _thresholds.CpuPercent, _thresholds.SustainedSeconds, now, alerts,
                $"CPU usage at {metrics.CpuMaxPct:F1}% (threshold: {_thresholds.CpuPercent}%)");
            EvaluateThreshold("RAM_HIGH", metrics.RamMaxPct, _thresholds.RamPercent, _thresholds.SustainedSeconds, now, alerts,
                $"Memory usage at {metrics.RamMaxPct:F1}% (threshold: {_thresholds.RamPercent}%)");
            EvaluateThreshold("DISK_HIGH", metrics.DiskUsagePctWorst, _thresholds.DiskPercent, 0, now, alerts,
                $"Disk usage at {metrics.DiskUsagePctWorst:F1}% (threshold: {_thresholds.DiskPercent}%)");
        }

        // --- Disk temperature during heartbeat ---
        if (disks is not null && _thresholds.TempCelsius > 0)
        {
            foreach (var d in disks)
            {
                if (d.TemperatureC.HasValue)
                {
                    var temp = d.TemperatureC.GetValueOrDefault();
                    // The key includes the device id, so each disk keeps its own state and
                    // suppression.
                    EvaluateThreshold(
                        $"TEMP_HIGH_{d.DeviceId}",
                        temp,
                        _thresholds.TempCelsius, 0, now, alerts,
                        $"Disk {d.Model} ({d.DeviceId}) at {temp:F1}°C (threshold: {_thresholds.TempCelsius}°C)");
                }
            }
        }

        // --- Battery ---
        if (battery is not null && _thresholds.BatteryHealthPercent > 0 && !battery.IsCharging)
        {
            // The comparison is inverted to reuse the "value >= threshold" rule: with threshold
            // 20, charge 15 gives 85 >= 80 and counts as alerted, while charge 25 gives 75 and
            // does not. A fired alert then reports the real charge and threshold.
            var count = alerts.Count;
            EvaluateThreshold("BATTERY_LOW", 100 - battery.ChargePct, 100 - _thresholds.BatteryHealthPercent, 0, now, alerts,
                $"Battery at {battery.ChargePct:F0}% (threshold: {_thresholds.BatteryHealthPercent}%)");
            if (alerts.Count > count) { alerts[^1].Value = battery.ChargePct; alerts[^1].Threshold = _thresholds.BatteryHealthPercent; }
        }

        // --- Security state (evaluated at lower frequency via full payload) ---
        if (security is not null)
        {
            // The condition is alerted whenever antivirus is not enabled, whether or not it is installed.
            var avIsAlerted = !security.AntivirusEnabled;
            EvaluateBool("AV_DISABLED", avIsAlerted, now, alerts, "No active antivirus / endpoint protection detected");
            EvaluateBool("FIREWALL_OFF", !security.FirewallEnabled, now, alerts, "System firewall is disabled");
        }

        return alerts;
    }

    private void EvaluateThreshold(string alertType, double currentValue, double threshold, int sustainedSeconds,
        DateTime now, List<AlertEvent> alerts, string message)
    {
        // A zero or negative threshold turns the check off, and no state entry is created for it.
        if (threshold <= 0) return;

        if (!_states.TryGetValue(alertType, out var state))
        {
            state = new AlertState();
            _states[alertType] = state;
        }

        var isAlerted = currentValue >= threshold;

        switch (state.Phase)
        {
            case AlertPhase.Normal:
                if (isAlerted)
                {
                    // Entering Alerting never fires by itself; the firing check runs on the next
                    // sample at the earliest.
                    state.Phase = AlertPhase.Alerting;
                    state.AlertingStarted = now;
                }
                break;

            case AlertPhase.Alerting:
                if (!isAlerted)
                {
                    // Self-cleared before sustained duration — reset
                    state.Phase = AlertPhase.Normal;
                    state.AlertingStarted = null;
                    break;
                }

                // Check if sustained long enough
                if (sustainedSeconds > 0)
                {
                    // AlertingStarted is always set when the phase becomes Alerting, so the value
                    // here is present.
                    var elapsed = (now - state.AlertingStarted!.Value).TotalSeconds;
                    if (elapsed < sustainedSeconds) break; // wait for sustained duration
                }

                // --> FIRE the alert
                state.Phase = AlertPhase.Fired;
                state.FiredAt = now;
                alerts.Add(new AlertEvent
                {
                    Type = alertType,
                    Severity = currentValue >= threshold + 10 ? "critical" : "warning",
                    Message = message,
                    Value = currentValue,
                    Threshold = threshold,
                    Timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                });
                _logger.Warning("alerts", $"fired {alertType} — {message}");
                break;

            case AlertPhase.Fired:
                // Fired lasts one sample; the next sample moves to Suppressed whatever the value
                // is, and the 4-hour window counts from that moment.
                state.Phase = AlertPhase.Suppressed;
                state.SuppressedUntil = now.AddHours(4);
                break;

            case AlertPhase.Suppressed:
                if (!isAlerted)
                {
                    // Recovery period: require metric to stay OK for a few minutes
                    state.RecoveryStarted ??= now;
                    // Despite the name, this holds minutes, so recovery needs 5 minutes below the
                    // threshold.
                    var recoverySeconds = (now - state.RecoveryStarted.Value).TotalMinutes;
                    if (recoverySeconds >= 5)
                    {
                        state.Phase = AlertPhase.Normal;
                        state.RecoveryStarted = null;
                        _logger.Info("alerts", $"recovered {alertType}");
                    }
                }
                else
                {
                    // A reading back over the threshold restarts the recovery clock, so the 5
                    // minutes must be unbroken.
                    state.RecoveryStarted = null;
                    if (now >= state.SuppressedUntil)
                    {
                        // Metric is back above threshold, allow a new alert cycle
                        state.Phase = AlertPhase.Alerting;
                        state.AlertingStarted = now;
                    }
                }
                break;
        }
    }

    private void EvaluateBool(string alertType, bool isAlerted, DateTime now, List<AlertEvent> alerts, string message)
    {
        // Bool-type alerts fire immediately when the condition is true — no
        // sustained window because the condition is definitional.
        if (!_states.TryGetValue(alertType, out var state))
        {
            state = new AlertState();
            _states[alertType] = state;
        }

        // Bool alerts skip the Alerting phase and the time windows: a true condition fires at
        // once, one more true sample suppresses it, and one false sample returns it to Normal.
        if (isAlerted && state.Phase == AlertPhase.Normal)
        {
            state.Phase = AlertPhase.Fired;
            state.FiredAt = now;
            state.SuppressedUntil = now.AddHours(4);
            alerts.Add(new AlertEvent
            {
                Type = alertType,
                Severity = "warning",
                Message = message,
                Timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            });
            _logger.Warning("alerts", $"fired {alertType} — {message}");
        }
        else if (isAlerted && state.Phase == AlertPhase.Fired)
        {
            state.Phase = AlertPhase.Suppressed;
        }
        else if (!isAlerted && state.Phase != AlertPhase.Normal)
        {
            state.Phase = AlertPhase.Normal;
            _logger.Info("alerts", $"recovered {alertType}");
        }
    }

    public void ResetState()
    {
        // Cleared state means every condition that is still active goes through its full cycle
        // again and can fire once more.
        _states.Clear();
    }

    private sealed class AlertState
    {
        public AlertPhase Phase;
        public DateTime? AlertingStarted;
        public DateTime? FiredAt;
        public DateTime SuppressedUntil;
        public DateTime? RecoveryStarted;
    }

    private enum AlertPhase
    {
        Normal,
        Alerting,
        Fired,
        Suppressed,
    }
}

/// <summary>
/// Per-device alert thresholds fetched from the console. Defaults are
/// conservative; operators can tighten or loosen per-device policies in
/// the console UI without redeploying agents.
/// </summary>
public sealed class AlertThresholds
{
    [System.Text.Json.Serialization.JsonPropertyName("cpu_percent")]
    public int CpuPercent { get; set; } = 90;

    [System.Text.Json.Serialization.JsonPropertyName("ram_percent")]
    public int RamPercent { get; set; } = 85;

    [System.Text.Json.Serialization.JsonPropertyName("disk_percent")]
    public int DiskPercent { get; set; } = 90;

    [System.Text.Json.Serialization.JsonPropertyName("temp_celsius")]
    public int TempCelsius { get; set; } = 85;

    /// <summary>Alert when battery charge falls BELOW this value.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("battery_health_percent")]
    public int BatteryHealthPercent { get; set; } = 20;

    /// <summary>
    /// For CPU/RAM: metric must be sustained above threshold for this many seconds
    /// before the alert fires. Prevents alert flaps on temporary spikes.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sustained_seconds")]
    public int SustainedSeconds { get; set; } = 900;

    /// <summary>Default thresholds.</summary>
    public static AlertThresholds Defaults => new()
    {
        CpuPercent = 90,
        RamPercent = 85,
        DiskPercent = 90,
        TempCelsius = 85,
        BatteryHealthPercent = 20,
        SustainedSeconds = 900, // 15 minutes
    };
}

/// <summary>
/// A single alert record that goes into the telemetry batch to the console.
/// </summary>
public sealed class AlertEvent
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("severity")]
    public string Severity { get; set; } = "warning";

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public double Value { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("threshold")]
    public double Threshold { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";
}
