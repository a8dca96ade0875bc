using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles <c>recording_notify</c> commands. These are session-recording
/// start/stop notices that the API relays to the agent.
///
/// Every path returns a <see cref="HandlerOutcome"/>, so the command is
/// always acknowledged with a definite status. When callbacks are wired, the
/// notice is passed to the agent host. This keeps the handler free of any UI
/// dependency.
/// </summary>
public sealed class RecordingNotifyHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;

    public IReadOnlyCollection<string> Capabilities { get; } =
        new[] { "recording.notify" };

    // Constructor for callers that do not need the callback bridge.
    public RecordingNotifyHandler(Logger log)
    {
        _log = log;
        // With null callbacks HandleAsync acknowledges without forwarding the notice.
        _callbacks = null;
    }

    public RecordingNotifyHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.RecordingNotify;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.RecordingNotify;
        _log.Agent($"[RecordingNotify] sessionId={cmd.SessionId} active={cmd.Active} trigger={cmd.Trigger} technician={cmd.TechnicianName}");

        // No callbacks wired (e.g. a headless caller): nothing to do,
        // but still acknowledge.
        if (_callbacks == null)
            return HandlerOutcome.Ok();

        try
        {
            // The token is passed on so the host can stop waiting when the command is cancelled; a
            // cancellation exception is caught below like any other.
            bool handled = await _callbacks.OnRecordingNotifyAsync(cmd, ct);
            // A false return is a definite failure, not retryable, so the service does not resend
            // the same notice.
            if (!handled)
                return HandlerOutcome.Fail(
                    "RECORDING_NOTIFY_FAILED",
                    "Callback returned false",
                    retryable: false);
            return HandlerOutcome.Ok();
        }
        catch (Exception ex)
        {
            // Never let an exception out; the command must still be acknowledged.
            return HandlerOutcome.Fail("RECORDING_NOTIFY_EXCEPTION", ex.Message, retryable: false);
        }
    }
}
