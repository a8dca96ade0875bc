using AlriVio.Agent.Common.Collectors;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Deterministic, period-varying heartbeat delay.
///
/// A fixed interval sent continuously at exactly 30s/60s/10s is a trivial
/// periodicity signature. Jittering each delay by ±10% of its base interval
/// breaks that fixed-period fingerprint while staying <i>deterministic per the
/// agent's own identity</i>: the per-agent <see cref="Random"/> seed is
/// derived from the stable <c>agentId</c> (<see cref="String.GetHashCode"/>
/// is randomized per process on .NET Core, so it must not be used for this).
///
/// Split out of <see cref="HeartbeatManager"/> so it is unit-testable without a
/// full agent boot and has no dependency on NATS or core services.
/// </summary>
internal static class HeartbeatJitter
{
    /// <summary>Percentage of the base interval: ±10%.</summary>
    private const double JitterFraction = 0.10;

    /// <summary>
    /// Jitter for <paramref name="cycle"/>: a value in
    /// <c>[-(intervalMs·0.10), +(intervalMs·0.10)]</c>, deterministic for a given
    /// (<paramref name="agentId"/>, <paramref name="cycle"/>) pair — calling with
    /// increasing cycle values replays the identical sequence for a fresh agent.
    /// The seed is always <c>StableHash(agentId)</c> alone; tier separation is
    /// achieved by folding <c>:{tier}</c> into <paramref name="agentId"/> before
    /// calling this method (see <see cref="ComputeDelayMs"/>).
    /// A non-positive <paramref name="intervalMs"/> yields zero jitter (avoids a
    /// degenerate <c>Random.Next(0, 0)</c>).
    /// </summary>
    internal static int ComputeJitterMs(string agentId, int intervalMs, int cycle)
    {
        // Example: intervalMs 30000 gives span 3000, so jitter falls in [-3000, 3000] and the
        // delay in [27000, 33000]. An intervalMs of 9 or less gives span 0 and therefore no
        // jitter.
        int span = (int)(intervalMs * JitterFraction);
        if (span <= 0) return 0;

        // A fresh Random is seeded on every call, so the result depends only on the arguments. The
        // cost of replaying the sequence grows linearly with cycle.
        var rng = new Random(Hashing.StableHash(agentId));
        int jitter = 0;
        for (int i = 0; i <= cycle; i++)
        {
            // The upper bound of Random.Next is exclusive, so span + 1 makes +span itself
            // reachable. Only the value drawn on the last iteration (i == cycle) is returned.
            jitter = rng.Next(-span, span + 1);
        }
        return jitter;
    }

    /// <summary>
    /// Convenience: the actual millisecond delay to wait before cycle
    /// <paramref name="cycle"/> of a <paramref name="tier"/> loop. Callers should
    /// use this rather than hand-rolling <c>intervalMs + ComputeJitterMs(...)</c>.
    ///
    /// <paramref name="tier"/> (e.g. <c>"light"</c> or <c>"extended"</c>) is folded
    /// into the jitter seed so each tier gets its own independent jitter sequence,
    /// while both are derived from the same stable <paramref name="agentId"/> and
    /// therefore never depend on wall-clock time or random process state.
    /// </summary>
    internal static int ComputeDelayMs(string agentId, int intervalMs, int cycle, string tier)
        => intervalMs + ComputeJitterMs(agentId + ":" + tier, intervalMs, cycle);
}
