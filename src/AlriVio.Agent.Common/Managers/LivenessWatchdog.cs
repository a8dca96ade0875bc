namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Detects "service still RUNNING but no progress".
/// If nothing advances the heartbeat token within the threshold, FailFast kills the process
/// and the service's failure-recovery actions restart it.
/// </summary>
public static class LivenessWatchdog
{
    /// <summary>
    /// Unix milliseconds, read and written with Volatile because Touch runs on other threads than
    /// the check loop.
    /// </summary>
    private static long _lastTickAt;

    /// <summary>
    /// Test seam — replaces Environment.FailFast for deterministic verification.
    /// Scoped to internal because it's not part of the production contract.
    /// </summary>
    internal static Action<string>? FailFastOverride { get; set; }

    /// <summary>Test seam — reduce watchdog timing for faster deterministic tests.</summary>
    internal static long LivenessThresholdMs  = (long)TimeSpan.FromMinutes(10).TotalMilliseconds;

    /// <summary>Test seam — watchdog inner-loop interval in ms (production: 30s).</summary>
    internal static int CheckIntervalMs       = 30_000;

    /// <summary>Test seam — wraps DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() so tests can pin time.</summary>
    internal static Func<long> NowUnixMsOverride { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static LivenessWatchdog()
    {
        // Seeded at type load so a check before any Touch does not see 0 and fail at once.
        Volatile.Write(ref _lastTickAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Mark the progress token. Should be called from every loop iteration that represents
    /// real work.
    /// </summary>
    public static void Touch()
    {
        Volatile.Write(ref _lastTickAt, NowUnixMsOverride());
    }

    /// <summary>Visible to tests + diagnostics — last touch unix-ms.</summary>
    public static long LastTickAt => Volatile.Read(ref _lastTickAt);

    /// <summary>
    /// Long-running task — runs until the process exits or token is cancelled.
    /// On every check, if (now - lastTick) &gt; LivenessThreshold, calls Environment.FailFast.
    /// </summary>
    public static async Task RunAsync(CancellationToken ct)
    {
        // Touching on start stops a long gap between type load and RunAsync from tripping the
        // first check.
        Touch(); // initial token
        Logger.Instance.Agent($"LivenessWatchdog started (threshold={LivenessThresholdMs}ms, check={CheckIntervalMs}ms)");
        while (!ct.IsCancellationRequested)
        {
            // Cancellation ends the loop quietly instead of throwing out of RunAsync.
            try { await Task.Delay(CheckIntervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            RunOneCheck(NowUnixMsOverride());
        }
    }

    /// <summary>
    /// Single-iteration body, exposed for deterministic testing. Calls FailFast (or
    /// FailFastOverride, when set) when (now - lastTick) &gt; LivenessThreshold.
    /// </summary>
    internal static void RunOneCheck(long nowMs)
    {
        var last = Volatile.Read(ref _lastTickAt);
        // With the 10 minute threshold and a last touch at 1,000,000 ms, a check at 1,600,001 ms
        // gives idle 600,001 and fails; at exactly 1,600,000 it passes.
        var idle = nowMs - last;
        if (idle <= LivenessThresholdMs)
            return;

        // Snapshot diagnostics BEFORE FailFast — once we cross the line, telemetry stops moving.
        var threads = -1;
        var heapBytes = -1L;
        var workingSetBytes = -1L;
        // Each probe is guarded on its own so one failing probe leaves -1 in the message instead
        // of stopping the kill.
        try { threads = System.Diagnostics.Process.GetCurrentProcess().Threads.Count; } catch { }
        try { heapBytes = GC.GetTotalMemory(forceFullCollection: false); } catch { }
        try { workingSetBytes = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64; } catch { }

        var uptimeMs = Environment.TickCount64;
        var msg = $"LivenessWatchdog: no progress for >{LivenessThresholdMs}ms (idle={idle}ms, threads={threads}, heap={heapBytes}, workingSet={workingSetBytes}, uptime={uptimeMs}ms)";
        // Logging failure must not block the FailFast that follows.
        try { Logger.Instance.Error(msg); } catch { }

        var fastFail = FailFastOverride;
        if (fastFail is not null)
        {
            fastFail(msg);
            // With the override set the process keeps running, so later checks can fire again
            // unless the tick is touched.
            return;
        }

        // FailFast ends the process without running finally blocks or finalizers; recovery depends
        // on the service restarting it.
        Environment.FailFast(msg);
    }
}
