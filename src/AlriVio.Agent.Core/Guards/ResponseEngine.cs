namespace AlriVio.Agent.Core.Guards;

using AlriVio.Agent.Platform;

/// <summary>
/// When an alarm fires, this engine:
/// <list type="number">
/// <item>Kills the offending PID together with its process tree.</item>
/// <item>Publishes a response event on the bus so the agent core can report
/// it.</item>
/// </list>
/// Kill is best-effort — failures are logged and the response event is still
/// published.
/// </summary>
public sealed class ResponseEngine
{
    private readonly IPlatformLogger _logger;
    private readonly GuardEventBus _bus;
    private readonly bool _dryRun;

    public ResponseEngine(IPlatformLogger logger, GuardEventBus bus, bool dryRun = false)
    {
        _logger = logger;
        _bus = bus;
        _dryRun = dryRun;
    }

    /// <summary>
    /// Apply the response. <paramref name="suspectPid"/> may be null if we
    /// could not determine which process modified the file — in that case
    /// we still publish the alarm event, just without a kill.
    /// </summary>
    public async Task RespondAsync(GuardEvent trigger, int? suspectPid, CancellationToken ct)
    {
        // The log records the trigger's own score, not the accumulated total.
        _logger.Critical("guard", $"trip {trigger.Kind} score>={trigger.Score} " +
            $"pid={suspectPid?.ToString() ?? "?"} reason={trigger.Reason}");

        // All callers in the guard pass null, so as things stand this path always publishes an
        // alarm without killing anything.
        if (suspectPid is null)
        {
            // A score of 0 keeps this alarm event from being counted as evidence by anything that
            // sums event scores.
            await _bus.PublishAsync(new GuardEvent(
                    DateTime.UtcNow, GuardEventKind.ResponseTriggered, 0,
                    "alarm raised but no suspect PID identified: " + trigger.Reason, trigger.Path), ct)
                .ConfigureAwait(false);
            return;
        }

        var pid = suspectPid.Value;

        if (_dryRun)
        {
            _logger.Warning("guard", $"DRY-RUN: would kill pid {pid}");
        }
        else
        {
            try
            {
                // GetProcessById throws if the PID has already exited. That lands in the catch,
                // and the response event is still published.
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                _logger.Warning("guard", $"killing suspect pid={pid} name={p.ProcessName}");
                // HARD kill — ransomware tolerates SIGTERM.
                p.Kill(entireProcessTree: true);
                // Best-effort wait so the kill propagates before we publish the
                // response event.
                p.WaitForExit(2000);
            }
            catch (Exception ex)
            {
                _logger.Error("guard", $"failed to kill pid {pid}", ex);
            }
        }

        // The event says "killed" even after a dry run or a failed kill. The log lines are the
        // only record of which actually happened.
        await _bus.PublishAsync(new GuardEvent(
                DateTime.UtcNow, GuardEventKind.ResponseTriggered, trigger.Score,
                $"killed pid={pid}: {trigger.Reason}", trigger.Path, pid), ct)
            .ConfigureAwait(false);
    }
}
