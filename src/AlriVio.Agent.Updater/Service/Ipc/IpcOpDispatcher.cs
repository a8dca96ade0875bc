/*
 * Each request's op string is matched exactly and case-sensitively. ping and version answer from
 * the clock and the assembly, status reads the newest run from the StateStore, and
 * trigger-poll-now invokes the callback passed to the constructor. An unknown op returns an
 * UNKNOWN_OP failure instead of throwing.
 */
using System;
using System.Reflection;

// Server-side dispatcher: takes a parsed IpcRequest from a desktop client and
// produces an IpcResponse.

namespace AlriVio.Agent.Updater.Service.Ipc;

public sealed class IpcOpDispatcher
{
    private readonly StateStore _store;
    /// <summary>
    /// Optional. When it is null, trigger-poll-now still succeeds and reports hadCallback false.
    /// </summary>
    private readonly Action? _onTriggerPollNow;

    public IpcOpDispatcher(StateStore store, Action? onTriggerPollNow = null)
    {
        _store = store;
        _onTriggerPollNow = onTriggerPollNow;
    }

    public IpcResponse Dispatch(IpcRequest req)
    {
        switch (req.Op)
        {
            case "ping":
                return IpcResponse.Success(new { serverTimeUtc = DateTime.UtcNow.ToString("O") });

            case "version":
                // Falls back to "0.0.0" when the assembly carries no version.
                var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
                return IpcResponse.Success(new { version = ver });

            case "status":
                return GetStatus();

            case "trigger-poll-now":
                return TriggerPollNow(req);

            default:
                return IpcResponse.Failure("UNKNOWN_OP", $"no such op: {req.Op}");
        }
    }

    private IpcResponse TriggerPollNow(IpcRequest req)
    {
        try
        {
            // The callback runs synchronously on the requesting connection. Any exception it
            // throws becomes a TRIGGER_FAILED response carrying the message.
            _onTriggerPollNow?.Invoke();
            return IpcResponse.Success(new { triggered = true, hadCallback = _onTriggerPollNow is not null });
        }
        catch (Exception ex)
        {
            return IpcResponse.Failure("TRIGGER_FAILED", ex.Message);
        }
    }

    private IpcResponse GetStatus()
    {
        // Pick the most recently started row across all outcomes in memory
        // and call it "latest".
        var allRuns = Enum.GetValues<Models.UpdateOutcome>()
            .Select(o => _store.GetLatestByOutcome(o))
            .Where(r => r is not null)
            .Select(r => r!);
        // One latest row is fetched per outcome value, and the row with the greatest StartedAtUtc
        // wins. If one outcome's row started at 10:00 and another's at 10:05, the 10:05 row is
        // reported. Because the comparison is strict, a tie keeps the outcome that comes first in
        // enum order.
        Models.UpdateRun? top = null;
        foreach (var r in allRuns)
            if (top is null || r.StartedAtUtc > top.StartedAtUtc) top = r;

        if (top == null)
        {
            // A store with no runs is still a success, flagged empty, so clients can tell it apart
            // from an error.
            return IpcResponse.Success(new { empty = true });
        }
        return IpcResponse.Success(new
        {
            id = top.Id,
            targetVersion = top.TargetVersion,
            fromVersion = top.FromVersion,
            startedAtUtc = top.StartedAtUtc.ToString("O"),
            finishedAtUtc = top.FinishedAtUtc?.ToString("O"),
            outcome = top.Outcome.ToString(),
            rollbackReason = top.RollbackReason,
        });
    }
}
