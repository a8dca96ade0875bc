/*
 * Maps four lifecycle commands (restart, uninstall, config push, update) from a CommandEnvelope
 * onto IAgentCommandCallbacks. Each handler logs the command and returns Ok without acting when it
 * was built without callbacks. Otherwise it turns the callback's bool into Ok or a non-retryable
 * Fail with a per-command code, and an exception from the callback becomes a separate *_EXCEPTION
 * code carrying its message. ConfigPushHandler alone checks its payload first, rejecting JSON that
 * does not parse before any callback runs.
 */
using System.Text.Json;
using AlriVio.Agent.Common;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

public sealed class RestartHandler : ICommandHandler
{
    private readonly Logger _log;
    /// <summary>
    /// Null only through the one-argument constructor, in which case HandleAsync reports success
    /// without restarting anything.
    /// </summary>
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = ["lifecycle.restart"];

    public RestartHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }

    public RestartHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.Restart;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.Restart;
        _log.Agent($"[Lifecycle] RESTART reason={cmd.Reason} grace_period_s={cmd.GracePeriodS}");

        if (_callbacks is null)
            return HandlerOutcome.Ok();  // no-op if no callbacks wired

        try
        {
            // A false result means the callback declined and is reported as RESTART_FAILED. A
            // thrown exception is caught below as RESTART_EXCEPTION, so callers can tell the two
            // apart.
            var scheduled = await _callbacks.OnRestartAsync(cmd, ct);
            return scheduled ? HandlerOutcome.Ok() :
                HandlerOutcome.Fail("RESTART_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("RESTART_EXCEPTION", ex.Message, retryable: false);
        }
    }
}

public sealed class UninstallHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = ["lifecycle.uninstall"];

    public UninstallHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }

    public UninstallHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.Uninstall;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.Uninstall;
        _log.Agent($"[Lifecycle] UNINSTALL reason={cmd.Reason} wipe_data={cmd.WipeData}");

        // Without callbacks, the uninstall is logged and acknowledged as Ok although nothing is
        // removed.
        if (_callbacks is null)
            return HandlerOutcome.Ok();

        try
        {
            // Exceptions from the callback, including cancellation through ct, are caught and
            // returned as UNINSTALL_EXCEPTION rather than propagated.
            var proceed = await _callbacks.OnUninstallAsync(cmd, ct);
            return proceed ? HandlerOutcome.Ok() :
                HandlerOutcome.Fail("UNINSTALL_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("UNINSTALL_EXCEPTION", ex.Message, retryable: false);
        }
    }
}

public sealed class ConfigPushHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = ["lifecycle.config_push"];

    public ConfigPushHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }

    public ConfigPushHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.ConfigPush;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.ConfigPush;
        // ConfigJson.Length counts characters of the string, not encoded bytes.
        _log.Agent($"[Lifecycle] CONFIG_PUSH version={cmd.ConfigVersion} json_size={cmd.ConfigJson.Length}");

        // Validate JSON parses; bad config rejected upfront.
        try
        {
            // The parse runs before the callback check, so malformed JSON fails as
            // INVALID_CONFIG_JSON even when no callbacks are wired. The parsed document is
            // discarded at once.
            using var _ = JsonDocument.Parse(cmd.ConfigJson);
        }
        catch (JsonException je)
        {
            return HandlerOutcome.Fail("INVALID_CONFIG_JSON", je.Message, retryable: false);
        }

        if (_callbacks is null)
            return HandlerOutcome.Ok();

        try
        {
            var ok = await _callbacks.OnConfigPushAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() :
                HandlerOutcome.Fail("CONFIG_PUSH_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("CONFIG_PUSH_EXCEPTION", ex.Message, retryable: false);
        }
    }
}

public sealed class UpdateHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = ["lifecycle.update"];

    public UpdateHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }

    public UpdateHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.Update;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.Update;
        // Only the first eight characters of the hash are logged. Math.Min keeps the range valid
        // when the string is shorter: a 5-character value logs all 5, and an empty one logs
        // nothing.
        _log.Agent($"[Lifecycle] UPDATE version={cmd.Version} sha256={cmd.Sha256[..Math.Min(8, cmd.Sha256.Length)]} force={cmd.Force}");

        if (_callbacks is null)
            return HandlerOutcome.Ok();

        try
        {
            // The payload reaches the callback with no check in this handler, and a false return
            // maps to UPDATE_FAILED.
            var ok = await _callbacks.OnUpdateAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() :
                HandlerOutcome.Fail("UPDATE_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("UPDATE_EXCEPTION", ex.Message, retryable: false);
        }
    }
}
