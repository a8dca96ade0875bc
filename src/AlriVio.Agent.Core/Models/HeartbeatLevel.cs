namespace AlriVio.Agent.Core.Models;

/// <summary>
/// Named levels of heartbeat payload complexity, produced by
/// <see cref="AlriVio.Agent.Core.Heartbeat.HeartbeatLevelResolver"/>
/// from raw tick state. The state machine in
/// <see cref="AlriVio.Agent.Core.Heartbeat.HeartbeatStateMachine"/>
/// turns a proposed level into the final wire payload — this enum
/// is the proposal; the state machine decides.
/// </summary>
public enum HeartbeatLevel
{
    /// <summary>
    /// Cheap tick — telemetry samples + top-3 CPU/RAM processes for
    /// the UI sparkline; no security collectors, no inventory walk,
    /// no fingerprint, no battery / disk SMART.
    /// </summary>
    Light,

    /// <summary>
    /// The lowest level above Light: a <c>level &gt;= Normal</c> check selects every level that
    /// carries more than the light tick.
    /// </summary>
    Normal,

    /// <summary>
    /// Baseline operational payload: light + security snapshot +
    /// battery + disk SMART + fingerprint.
    /// </summary>
    Full,

    /// <summary>The 30-minute tier: system info and disk health.</summary>
    Extended,

    /// <summary>
    /// Full plus the OS version/patch/boot-time/uptime and
    /// CPU/RAM-model block — sent only on a cold start, a detected
    /// change, or the 24 h schedule.
    /// </summary>
    Inventory,

    /// <summary>The once-a-day tier: software, security and system info.</summary>
    Daily,

    /// <summary>The daily beat that also runs the patch scan: the same level as Daily.</summary>
    PatchScan = Daily,
}
