/*
 * Turns periodic metric, security and bridge readings into alert events, keeping per-key state
 * across calls so a condition fires once per episode and then stays quiet. Evaluate routes numeric
 * readings through EvaluateThreshold, which steps Normal, Alerting, Fired, Suppressed and back,
 * and yes/no checks through the shorter cycle in EvaluateBool. States live in one dictionary keyed
 * by alert type, so results depend on the order and spacing of calls. ApplyThresholdsJson swaps in
 * new thresholds, and AlertThresholds and AlertEvent are the JSON shapes.
 */
using System.Text.Json;

namespace AlriVio.Agent.Common.Managers;

public class AlertEvaluator
{
    /// <summary>
    /// Tests set this to fix the clock; when it is null, Now falls back to the current UTC time.
    /// </summary>
    internal static Func<DateTime>? NowOverride { get; set; }
    private static DateTime Now() => NowOverride?.Invoke() ?? DateTime.UtcNow;

    private readonly Logger _log = Logger.Instance;
    /// <summary>
    /// Entries are created on first use of a key and nothing in this class removes them, so a
    /// per-model temperature key stays after its disk is gone.
    /// </summary>
    private readonly Dictionary<string, AlertState> _states = new();
    /// <summary>
    /// Replaced as a whole by ApplyThresholdsJson, never edited in place.
    /// </summary>
    private AlertThresholds _thresholds = AlertThresholds.Defaults;

    internal AlertThresholds ThresholdsForTest
    {
        get => _thresholds;
        set => _thresholds = value;
    }

    /// <summary>
    /// Each key advances at most one phase per call, so with no sustain time the first high reading
    /// only enters Alerting and the next high call fires. The returned list holds only the events
    /// fired on this call.
    /// </summary>
    public List<AlertEvent> Evaluate(MetricsData metrics, SecurityData? security, BridgeData? bridge)
    {
        var now = Now();
        var alerts = new List<AlertEvent>();

        EvaluateThreshold("CPU_HIGH", metrics.CpuUsagePercent, _thresholds.CpuPercent, _thresholds.SustainedSeconds, now, alerts,
            $"CPU usage at {metrics.CpuUsagePercent}% (threshold: {_thresholds.CpuPercent}%)");

        EvaluateThreshold("RAM_HIGH", metrics.MemoryUsagePercent, _thresholds.RamPercent, _thresholds.SustainedSeconds, now, alerts,
            $"Memory usage at {metrics.MemoryUsagePercent}% (threshold: {_thresholds.RamPercent}%)");

        // Sustain time 0: a disk at 92% moves to Alerting on one call and fires on the next call
        // if it is still at or above 90.
        EvaluateThreshold("DISK_HIGH", metrics.DiskWorstPct, _thresholds.DiskPercent, 0, now, alerts,
            $"Disk usage at {metrics.DiskWorstPct}% (threshold: {_thresholds.DiskPercent}%)");

        if (bridge?.Disks != null)
        {
            // Readings without a temperature are dropped, then each model group keeps its hottest
            // disk; MaxBy cannot return null because every group has at least one member.
            foreach (var disk in bridge.Disks.Where(d => d.TemperatureCelsius.HasValue).GroupBy(d => d.Model).Select(g => g.MaxBy(d => d.TemperatureCelsius)!))
            {
                if (disk.TemperatureCelsius.HasValue && _thresholds.TempCelsius > 0)
                {
                    // Each disk model gets its own state key. Disks that share a model share one
                    // state, judged on the hottest of them, and the reading is truncated to whole degrees.
                    EvaluateThreshold($"TEMP_HIGH_{disk.Model}", (int)disk.TemperatureCelsius.Value, _thresholds.TempCelsius, 0, now, alerts,
                        $"Disk {disk.Model} temperature at {disk.TemperatureCelsius}°C (threshold: {_thresholds.TempCelsius}°C)");
                }
            }
        }

        // While charging, the battery state is not advanced and keeps its phase. Both sides are
        // inverted so a low charge counts as high: with threshold 20, a 15% charge gives 85
        // against 80 and is alerted, and it is critical at 10% or lower (90 against 80). The
        // reported values restore the real percentages.
        if (bridge?.Battery != null && _thresholds.BatteryHealthPercent > 0 && !bridge.Battery.IsCharging)
        {
            EvaluateThreshold("BATTERY_LOW", 100 - bridge.Battery.Percentage, 100 - _thresholds.BatteryHealthPercent, 0, now, alerts,
                $"Battery at {bridge.Battery.Percentage}% (threshold: {_thresholds.BatteryHealthPercent}%)",
                reportedValue: bridge.Battery.Percentage,
                reportedThreshold: _thresholds.BatteryHealthPercent);
        }

        if (security != null)
        {
            // The status checks compare exact, case-sensitive strings, so any other status with
            // Defender off does not alert.
            EvaluateBool("AV_DISABLED", security.AntivirusStatus == "none" || (!security.DefenderEnabled && security.AntivirusStatus == "unknown"), now, alerts,
                "No active antivirus detected");
            EvaluateBool("FIREWALL_OFF", !security.FirewallEnabled, now, alerts,
                "Windows Firewall is disabled");
        }

        return alerts;
    }

    public void ApplyThresholdsJson(string json)
    {
        // Blank input, a parse error or a JSON null all leave the current thresholds in place.
        if (string.IsNullOrWhiteSpace(json)) return;
        AlertThresholds? t;
        try { t = JsonSerializer.Deserialize<AlertThresholds>(json); }
        catch (Exception ex)
        {
            _log.Error("Alert thresholds parse failed: " + ex.Message);
            return;
        }
        if (t == null) return;
        // Each read of Defaults is a fresh object, so editing it cannot change later defaults.
        // Fields that are missing or not positive fall back to defaults, not to current values: a
        // payload with only cpu_percent resets an earlier custom ram_percent to 85.
        var defaults = AlertThresholds.Defaults;
        if (t.CpuPercent > 0) defaults.CpuPercent = t.CpuPercent;
        if (t.RamPercent > 0) defaults.RamPercent = t.RamPercent;
        if (t.DiskPercent > 0) defaults.DiskPercent = t.DiskPercent;
        if (t.TempCelsius > 0) defaults.TempCelsius = t.TempCelsius;
        if (t.BatteryHealthPercent > 0) defaults.BatteryHealthPercent = t.BatteryHealthPercent;
        if (t.SustainedSeconds > 0) defaults.SustainedSeconds = t.SustainedSeconds;
        _thresholds = defaults;
    }

    private void EvaluateThreshold(string alertType, int currentValue, int threshold, int sustainedSeconds, DateTime now,
        List<AlertEvent> alerts, string message, int? reportedValue = null, int? reportedThreshold = null)
    {
        // A non-positive threshold disables the check before any state is created.
        if (threshold <= 0) return;

        if (!_states.TryGetValue(alertType, out var state))
        {
            state = new AlertState();
            _states[alertType] = state;
        }

        bool isAlerted = currentValue >= threshold;

        switch (state.Phase)
        {
            case AlertPhase.Normal:
                if (isAlerted)
                {
                    state.Phase = AlertPhase.Alerting;
                    state.AlertingStarted = now;
                }
                break;

            case AlertPhase.Alerting:
                if (!isAlerted)
                {
                    state.Phase = AlertPhase.Normal;
                    state.AlertingStarted = null;
                }
                else if (sustainedSeconds <= 0 || (now - state.AlertingStarted!.Value).TotalSeconds >= sustainedSeconds)
                {
                    state.Phase = AlertPhase.Fired;
                    state.FiredAt = now;
                    // Severity is critical at 10 or more above threshold, so CPU at 100 against 90
                    // is critical and 99 is a warning.
                    alerts.Add(new AlertEvent
                    {
                        Type = alertType,
                        Severity = currentValue >= threshold + 10 ? "critical" : "warning",
                        Message = message,
                        Value = reportedValue ?? currentValue,
                        Threshold = reportedThreshold ?? threshold,
                        Timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    });
                    _log.Warning($"Alert fired: {alertType} — {message}");
                }
                break;

            case AlertPhase.Fired:
                // Fired lasts exactly one call whatever the reading; the 4-hour hold counts from
                // this next call, not from the firing.
                state.Phase = AlertPhase.Suppressed;
                state.SuppressedUntil = now.AddHours(4);
                break;

            case AlertPhase.Suppressed:
                // Recovery needs 5 minutes of unbroken low readings measured from the first low
                // one, and any high reading restarts that clock.
                if (!isAlerted)
                {
                    state.RecoveryStarted ??= now;
                    if ((now - state.RecoveryStarted.Value).TotalMinutes >= 5)
                    {
                        state.Phase = AlertPhase.Normal;
                        state.RecoveryStarted = null;
                        _log.Agent($"Alert recovered: {alertType}");
                    }
                }
                else
                {
                    state.RecoveryStarted = null;
                    // Still high once the hold has expired: the state goes back to Alerting with a
                    // fresh start time, so firing again needs the full sustain time (or one more
                    // call when it is zero).
                    if (now >= state.SuppressedUntil)
                    {
                        state.Phase = AlertPhase.Alerting;
                        state.AlertingStarted = now;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// No sustain time and no severity scale: a true reading in Normal fires at once, with Value
    /// and Threshold left at 0. One false reading returns the state to Normal with no recovery
    /// delay, so the next true reading fires again.
    /// </summary>
    private void EvaluateBool(string alertType, bool isAlerted, DateTime now, List<AlertEvent> alerts, string message)
    {
        if (!_states.TryGetValue(alertType, out var state))
        {
            state = new AlertState();
            _states[alertType] = state;
        }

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
                Timestamp = now.ToString("yyyy-MM-ddTHH:mm:ssZ")
            });
            _log.Warning($"Alert fired: {alertType} — {message}");
        }
        else if (isAlerted && state.Phase == AlertPhase.Fired)
        {
            state.Phase = AlertPhase.Suppressed;
        }
        else if (!isAlerted && state.Phase != AlertPhase.Normal)
        {
            state.Phase = AlertPhase.Normal;
            _log.Agent($"Alert recovered: {alertType}");
        }
    }

    /// <summary>
    /// Alerting is used only by EvaluateThreshold.
    /// </summary>
    private enum AlertPhase { Normal, Alerting, Fired, Suppressed }

    private class AlertState
    {
        public AlertPhase Phase;
        public DateTime? AlertingStarted;
        public DateTime? FiredAt;
        public DateTime SuppressedUntil;
        public DateTime? RecoveryStarted;
    }
}

/// <summary>
/// Property names match the snake_case JSON keys; a value of 0 means not supplied when merged.
/// </summary>
public class AlertThresholds
{
    [System.Text.Json.Serialization.JsonPropertyName("cpu_percent")]
    public int CpuPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("ram_percent")]
    public int RamPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("disk_percent")]
    public int DiskPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("temp_celsius")]
    public int TempCelsius { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("battery_health_percent")]
    public int BatteryHealthPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sustained_seconds")]
    public int SustainedSeconds { get; set; }

    /// <summary>
    /// Returns a new object on every read so callers can change it freely.
    /// </summary>
    public static AlertThresholds Defaults {
        get => new() { CpuPercent = 90, RamPercent = 85, DiskPercent = 90, TempCelsius = 85, BatteryHealthPercent = 20, SustainedSeconds = 900 };
    }
}

/// <summary>
/// Value and Threshold stay 0 for the yes/no alerts, which set neither.
/// </summary>
public class AlertEvent
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("severity")]
    public string Severity { get; set; } = "warning";
    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public int Value { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("threshold")]
    public int Threshold { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";
}
