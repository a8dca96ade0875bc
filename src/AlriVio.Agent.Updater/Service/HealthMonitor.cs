using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using AlriVio.Agent.Updater.Logging;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// After a new agent build is activated, the Updater enters a "probation"
/// window (5 minutes by default). It monitors (a) the SCM state of the main
/// agent service and (b) a named-pipe at \\.\pipe\AlriVio.Updater.health
/// where the new agent build publishes a healthy=true signal.
///
/// Verdicts:
///   Healthy        — agent healthy signal received.
///   NoSignal       — agent never sent healthy=true within window.
///   RepeatedCrash  — agent left Running more than MaxCrashes times within
///                    MaxCrashWindowSeconds.
///
/// Probation outcome is exposed via ProbationOutcome enum so the caller
/// can do the right post-verdict cleanup.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthMonitor
{
    public sealed record ProbationConfig(
        int DurationSeconds,
        int MaxCrashes,
        int MaxCrashWindowSeconds,
        string MainServiceName);

    public static readonly ProbationConfig Default = new(
        DurationSeconds:        300,
        MaxCrashes:             3,
        MaxCrashWindowSeconds:  600,
        MainServiceName:        "AlriVioAgent");

    public enum ProbationOutcome { Healthy, NoSignal, RepeatedCrash }

    /// <summary>
    /// Run until probation ends or an early decision is made. Caller passes
    /// an external CancellationToken so a hard stop in the Updater service
    /// (e.g. service stop) can interrupt the wait gracefully.
    /// </summary>
    public async Task<ProbationOutcome> WaitForHealthyAsync(ProbationConfig cfg, CancellationToken externalCt)
    {
        FileLogger.Info($"HealthMonitor: probation starts for {cfg.MainServiceName} (window {cfg.DurationSeconds}s)");
        using var internalCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        // The linked source ends the loop on either the probation timeout or the caller's stop.
        internalCts.CancelAfter(TimeSpan.FromSeconds(cfg.DurationSeconds));

        var crashHistory = new Queue<DateTime>();
        // Starting from Stopped means a service not running at the first poll counts no crash;
        // only leaving Running counts.
        ServiceControllerStatus lastStatus = ServiceControllerStatus.Stopped;

        // One listener fiber that just waits for the first healthy signal.
        var healthTask = AcceptOneHealthSignalAsync(internalCts.Token);

        while (!internalCts.IsCancellationRequested)
        {
            try
            {
                using var sc = new ServiceController(cfg.MainServiceName);
                sc.Refresh();
                var status = sc.Status;
                if (lastStatus == ServiceControllerStatus.Running && status != ServiceControllerStatus.Running)
                {
                    // Transition out of Running — count a crash.
                    var crashUtc = DateTime.UtcNow;
                    crashHistory.Enqueue(crashUtc);
                    // Only crashes within MaxCrashWindowSeconds of the newest one are kept in the
                    // queue.
                    while (crashHistory.Count > 0 && (crashUtc - crashHistory.Peek()).TotalSeconds > cfg.MaxCrashWindowSeconds)
                    {
                        crashHistory.Dequeue();
                    }
                    FileLogger.Warn($"HealthMonitor: {cfg.MainServiceName} left Running state ({status}); crashHistory={crashHistory.Count}");
                    // The limit is strictly greater, so with MaxCrashes 3 the fourth crash in the
                    // window fails probation.
                    if (crashHistory.Count > cfg.MaxCrashes)
                    {
                        FileLogger.Error($"HealthMonitor: too many crashes ({crashHistory.Count} > {cfg.MaxCrashes}) — failing probation");
                        return ProbationOutcome.RepeatedCrash;
                    }
                }
                lastStatus = status;
            }
            catch (Exception ex)
            {
                FileLogger.Warn("HealthMonitor: SCM poll error — " + ex.Message);
            }

            if (!healthTask.IsCompleted)
            {
                // Wait whichever fires first: healthTask completion OR our
                // 2-second SCM poll tick.
                var winner = await Task.WhenAny(healthTask, Task.Delay(2_000, internalCts.Token)).ConfigureAwait(false);
                // When the delay wins, including by being cancelled, the loop re-checks the token
                // and polls SCM again.
                if (winner != healthTask) continue;
                bool healthy = await healthTask;
                // A negative or malformed signal does not fail probation; the loop keeps waiting
                // until time runs out.
                if (!healthy) continue;
                FileLogger.Info("HealthMonitor: received healthy signal from main agent");
                return ProbationOutcome.Healthy;
            }

            // Only reached once the listener has already finished; a true result there still
            // counts as healthy.
            if (healthTask.IsCompletedSuccessfully && healthTask.Result)
            {
                FileLogger.Info("HealthMonitor: received healthy signal from main agent");
                return ProbationOutcome.Healthy;
            }

            // The listener has finished; keep polling SCM every 2 seconds.
            await Task.WhenAny(Task.Delay(2_000, internalCts.Token)).ConfigureAwait(false);
        }

        // A service stop is no verdict: it reaches the orchestrator as cancellation (Failed, no rollback).
        externalCt.ThrowIfCancellationRequested();
        FileLogger.Warn("HealthMonitor: probation window elapsed without healthy signal");
        return ProbationOutcome.NoSignal;
    }

    /// <summary>
    /// One-shot: create the named pipe (so the agent's first connect
    /// succeeds), accept the first connection, read a single newline-
    /// terminated JSON line, return its healthy flag.
    /// </summary>
    private static async Task<bool> AcceptOneHealthSignalAsync(CancellationToken ct)
    {
        try
        {
            // Only one connection is accepted; after the first message, later signals go
            // unanswered.
            using var server = new NamedPipeServerStream(
                "AlriVio.Updater.health",
                PipeDirection.InOut,
                maxNumberOfServerInstances: -1, // unlimited
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.Asynchronous);

            // Wait for one client connection. ct cancels via WaitForConnectionAsync.
            await server.WaitForConnectionAsync(ct);
            using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            var msg = await reader.ReadLineAsync(ct);
            // This is a plain substring match, so the JSON must contain exactly "healthy":true
            // with no spaces.
            return msg is not null && msg.Contains("\"healthy\":true", StringComparison.Ordinal);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at the end of the window or on service stop is reported as no healthy
            // signal.
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.Warn("HealthMonitor: accept signal error — " + ex.Message);
            return false;
        }
    }
}
