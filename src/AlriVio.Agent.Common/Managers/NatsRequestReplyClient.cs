using System.Text;
using System.Text.Json;
using NATS.Client.Core;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// NATS request-reply transport for management provisioning.
/// Lets the agent pull alert/backup configuration and tunnel tokens over NATS
/// instead of waiting for the next heartbeat. Each request:
///
///   subject: tenant.{tid}.agent.{aid}.request.{verb}
///   payload: JSON object (e.g. { "sessionId": string })
///   reply:   JSON document as UTF-8 text
///
/// The client lives on top of an initialized NatsConnection. If the client
/// isn't initialized or the request fails, returns null — callers should
/// fall back to the legacy WebSocket heartbeat path.
/// </summary>
public static class NatsRequestReplyClient
{
    /// <summary>
    /// One process-wide state shared by all callers. Volatile read and write make a complete State
    /// visible across threads, and calling Initialize again replaces it.
    /// </summary>
    private static State? _state;

    public static void Initialize(NatsConnection nc, string tenantId, string agentId, Logger log)
    {
        Volatile.Write(ref _state, new State(nc, tenantId, agentId, log));
    }

    /// <summary>
    /// Request a tunnel-provider JOIN_TOKEN for the given session.
    /// Returns null if the pod doesn't have NATS+RR available, the tunnel
    /// isn't supported (e.g. static_ip), or the request times out.
    /// </summary>
    public static async Task<string?> GetJoinTokenAsync(string sessionId, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // System.Text.Json keeps property names as written by default, so the request body is
        // {"sessionId": ...}.
        var raw = await RequestAsync("get_join_token", new { sessionId }, timeout, ct).ConfigureAwait(false);
        if (raw is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // "token" is checked before "error". A token that is not a JSON string makes GetString
            // throw, which is logged and returns null.
            if (doc.RootElement.TryGetProperty("token", out var t)) return t.GetString();
            if (doc.RootElement.TryGetProperty("error", out var e))
                Volatile.Read(ref _state)?.Log.Error($"[NATS-RR] get_join_token error: {e.GetString()}");
        }
        catch (Exception ex)
        {
            Volatile.Read(ref _state)?.Log.Error($"[NATS-RR] get_join_token parse failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Request the pod's current alert-threshold policy.
    /// Returns null on timeout/error — caller falls back to the next heartbeat.
    /// </summary>
    public static async Task<string?> GetAlertThresholdsAsync(TimeSpan? timeout = null, CancellationToken ct = default)
        => await RequestAsync("get_alert_thresholds", new { }, timeout, ct);

    /// <summary>Mirror of GetAlertThresholdsAsync for backup schedule policy.</summary>
    public static async Task<string?> GetBackupConfigAsync(TimeSpan? timeout = null, CancellationToken ct = default)
        => await RequestAsync("get_backup_config", new { }, timeout, ct);

    private static async Task<string?> RequestAsync(string verb, object payload, TimeSpan? timeout, CancellationToken ct)
    {
        var s = Volatile.Read(ref _state);
        if (s is null)
        {
            // No State exists yet, so the shared logger instance is used instead of the injected
            // one.
            Logger.Instance.Warning($"[NATS-RR] {verb}: not initialized");
            return null;
        }
        var subject = $"tenant.{s.TenantId}.agent.{s.AgentId}.request.{verb}";
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        try
        {
            // A null timeout leaves the reply timeout to the library's default.
            var reply = await s.Nc.RequestAsync<byte[], byte[]>(subject, bytes,
                replyOpts: new NatsSubOpts { Timeout = timeout },
                cancellationToken: ct).ConfigureAwait(false);
            // An empty reply counts as no answer, the same as a failure.
            if (reply.Data is null || reply.Data.Length == 0) return null;
            return Encoding.UTF8.GetString(reply.Data);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            s.Log.Error($"[NATS-RR] {verb} request failed: {ex.Message}");
            return null;
        }
    }

    private sealed record State(NatsConnection Nc, string TenantId, string AgentId, Logger Log);

    /// <summary>True once <see cref="Initialize"/> has been called.</summary>
    public static bool IsReady => Volatile.Read(ref _state) is not null;
}
