/*
 * Handles a session-terminate command by logging the session id and reason, then reporting success
 * directly when no callbacks were supplied, or passing the command to the callbacks and turning a
 * false result or a thrown exception into a failure outcome.
 */
using AlriVio.Agent.Common.Managers;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

public sealed class SessionTerminateHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;

    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "session.terminate" };
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.SessionTerminate;

    public SessionTerminateHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }

    public SessionTerminateHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.SessionTerminate;
        _log.Agent($"[Session] TERMINATE session={cmd.SessionId} reason={cmd.Reason}");
        
        // With the log-only constructor, the termination is only logged and always reported as
        // success.
        if (_callbacks == null)
            return HandlerOutcome.Ok();

        // Any exception from the callback, including cancellation through ct, is caught and
        // returned as a failure carrying its message rather than thrown to the caller.
        try
        {
            var success = await _callbacks.OnSessionTerminateAsync(cmd, ct);
            return success ? HandlerOutcome.Ok() : HandlerOutcome.Fail("SESSION_TERMINATE_FAILED", "Callback returned false", false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("SESSION_TERMINATE_EXCEPTION", ex.Message, false);
        }
    }
}
