using Alrivio.Agent.V1;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Managers;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using NATS.Client.Core;

namespace AlriVio.Agent.Service;

/// <summary>
/// The agent's command path. Subscribes to <c>tenant.{tenantId}.agent.{agentId}.cmd</c>; each
/// message is a protobuf <see cref="CommandEnvelope"/> sent as a NATS request, and the answer on
/// its reply subject is a protobuf <see cref="CommandReply"/>. A command runs through the
/// registered <see cref="ICommandHandler"/> for its case; the cases that have no handler
/// (session available, terminal, diagnostics, script poll) go straight to the worker's callbacks.
/// The connection belongs to the caller: disposing the transport only drops the subscription.
/// </summary>
public sealed class NatsCommandTransport : IAsyncDisposable
{
    private readonly NatsConnection _nc;
    private readonly IAgentCommandCallbacks _callbacks;
    private readonly Logger _log;
    private CancellationTokenSource? _cts;
    private INatsSub<byte[]>? _sub;
    private Task? _readLoop;

    public NatsCommandTransport(NatsConnection nc, string tenantId, string agentId, IAgentCommandCallbacks callbacks, Logger log)
    {
        _nc = nc;
        _callbacks = callbacks;
        _log = log;
        Subject = $"tenant.{tenantId}.agent.{agentId}.cmd";
        Registry = new CommandHandlerRegistry();
        var agentRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        foreach (var handler in new ICommandHandler[]
        {
            new UpdateHandler(log, callbacks), new RestartHandler(log, callbacks),
            new UninstallHandler(log, callbacks), new ConfigPushHandler(log, callbacks),
            new LogLevelHandler(log), new ForceUpdateHandler(log),
            new SessionTerminateHandler(log, callbacks),
            new BackupStartHandler(log, callbacks), new BackupCancelHandler(log, callbacks),
            new BackupConfigPushHandler(log, callbacks), new BackupRestoreHandler(log, callbacks),
            new BackupVerifyHandler(log, callbacks), new BackupTestStorageHandler(log, callbacks),
            new BackupRestoreDeniedHandler(log, callbacks), new BackupListFilesHandler(log, callbacks),
            new PatchScanHandler(log, callbacks), new PatchInstallHandler(log, callbacks),
            new PatchApproveHandler(log, callbacks), new PatchCancelHandler(log, callbacks),
            new PatchUninstallHandler(log, callbacks), new PatchSetAutoUpdateHandler(log, callbacks),
            new RecordingNotifyHandler(log, callbacks),
            new BuildRecoveryIsoBaseHandler(log, agentRoot),
            new RegistryOpHandler(log), new FileOpHandler(log), new ProcessOpHandler(log),
            new ActiveDirectoryOpHandler(log), new LocalUsersOpHandler(log),
        })
            Registry.Register(handler);
    }

    public string Subject { get; }

    public CommandHandlerRegistry Registry { get; }

    /// <summary>True while the connection is open and the subscription is being read.</summary>
    public bool IsConnected => _nc.ConnectionState == NatsConnectionState.Open && _readLoop is { IsCompleted: false };

    /// <summary>Subscribes before returning, so no command sent after this call is missed.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _sub = await _nc.SubscribeCoreAsync<byte[]>(Subject, cancellationToken: ct);
        var token = _cts.Token;
        _readLoop = Task.Run(async () =>
        {
            try
            {
                // Each command runs on its own, so a long one (a consent wait, a patch install)
                // does not hold up the next.
                await foreach (var msg in _sub.Msgs.ReadAllAsync(token))
                    _ = Task.Run(() => AnswerAsync(msg, token));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log.Error($"[NATS-CMD] subscription ended: {ex.Message}"); }
        });
        _log.Agent($"[NATS-CMD] Listening on {Subject} ({Registry.RegisteredCases.Count()} handlers)");
    }

    private async Task AnswerAsync(NatsMsg<byte[]> msg, CancellationToken ct)
    {
        try
        {
            var reply = await DispatchAsync(msg.Data ?? [], ct);
            if (msg.ReplyTo is not null)
                await msg.ReplyAsync(reply.ToByteArray(), cancellationToken: ct);
        }
        catch (Exception ex) { _log.Error($"[NATS-CMD] reply failed: {ex.Message}"); }
    }

    /// <summary>
    /// Decodes one envelope and runs it. An expired command is answered EXPIRED and a case nothing
    /// handles REJECTED; otherwise COMPLETED or FAILED with the handler's error.
    /// </summary>
    internal async Task<CommandReply> DispatchAsync(byte[] data, CancellationToken ct)
    {
        CommandEnvelope envelope;
        try { envelope = CommandEnvelope.Parser.ParseFrom(data); }
        catch (InvalidProtocolBufferException ex)
        {
            return Reply("", CommandStatus.Rejected, HandlerOutcome.Fail("INVALID_ENVELOPE", ex.Message));
        }
        var correlationId = string.IsNullOrEmpty(envelope.CorrelationId) ? envelope.Id : envelope.CorrelationId;

        if (envelope.ExpiresAt is { } expiresAt && expiresAt.ToDateTime() < DateTime.UtcNow)
        {
            _log.Agent($"[NATS-CMD] {envelope.CommandCase} id={envelope.Id} expired at {expiresAt}");
            return Reply(correlationId, CommandStatus.Expired, HandlerOutcome.Fail("COMMAND_EXPIRED", $"expired at {expiresAt}"));
        }

        HandlerOutcome outcome;
        try
        {
            var handler = Registry.GetHandler(envelope.CommandCase);
            if (handler is not null)
                outcome = await handler.HandleAsync(envelope, ct);
            else if (await RunCallbackAsync(envelope, ct) is { } handled)
                outcome = handled ? HandlerOutcome.Ok() : HandlerOutcome.Fail("CALLBACK_FAILED", "Callback returned false");
            else
            {
                _log.Agent($"[NATS-CMD] {envelope.CommandCase} id={envelope.Id} rejected: no handler");
                return Reply(correlationId, CommandStatus.Rejected, HandlerOutcome.Fail("UNSUPPORTED_COMMAND", $"no handler for {envelope.CommandCase}"));
            }
        }
        catch (Exception ex)
        {
            outcome = HandlerOutcome.Fail("HANDLER_EXCEPTION", ex.Message);
        }
        _log.Agent($"[NATS-CMD] {envelope.CommandCase} id={envelope.Id} success={outcome.Success} {outcome.ErrorCode}");
        return Reply(correlationId, outcome.Success ? CommandStatus.Completed : CommandStatus.Failed, outcome);
    }

    /// <summary>The cases without a handler of their own; null for a case no callback takes.</summary>
    private async Task<bool?> RunCallbackAsync(CommandEnvelope e, CancellationToken ct) => e.CommandCase switch
    {
        CommandEnvelope.CommandOneofCase.SessionAvailable => await _callbacks.OnSessionAvailableAsync(e.SessionAvailable, ct),
        CommandEnvelope.CommandOneofCase.OpenTerminal => await _callbacks.OnOpenTerminalAsync(e.OpenTerminal, ct),
        CommandEnvelope.CommandOneofCase.TerminalInput => await _callbacks.OnTerminalInputAsync(e.TerminalInput, ct),
        CommandEnvelope.CommandOneofCase.TerminalResize => await _callbacks.OnTerminalResizeAsync(e.TerminalResize, ct),
        CommandEnvelope.CommandOneofCase.TerminalClose => await _callbacks.OnTerminalCloseAsync(e.TerminalClose, ct),
        CommandEnvelope.CommandOneofCase.CollectDiagnostic => await _callbacks.OnCollectDiagnosticAsync(e.CollectDiagnostic, ct),
        CommandEnvelope.CommandOneofCase.PollScripts => await _callbacks.OnPollScriptsAsync(ct),
        _ => null,
    };

    private static CommandReply Reply(string correlationId, CommandStatus status, HandlerOutcome outcome) => new()
    {
        CorrelationId = correlationId,
        Status = status,
        At = Timestamp.FromDateTime(DateTime.UtcNow),
        ErrorCode = outcome.ErrorCode ?? "",
        ErrorMessage = outcome.ErrorMessage ?? "",
        Retryable = outcome.Retryable,
        ResultJson = outcome.ResultJson ?? "",
    };

    /// <summary>Stops reading and drops the subscription; the connection stays open.</summary>
    public async Task StopAsync()
    {
        try { _cts?.Cancel(); } catch { }
        if (_sub is not null)
        {
            try { await _sub.DisposeAsync(); } catch { }
            _sub = null;
        }
        if (_readLoop is not null)
        {
            try { await _readLoop; } catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _cts?.Dispose();
    }
}
