/*
 * Eight command handlers each take one kind of backup command from a CommandEnvelope, log its key
 * fields, and pass it to an optional IAgentCommandCallbacks. With no callbacks bound, the handlers
 * report success after logging, except that the config push still rejects invalid JSON and the
 * file-listing handler also publishes an error result. With callbacks bound, a false return or any
 * thrown exception becomes a non-retryable failure whose code names the command. The file-listing
 * handler instead reports problems by publishing a result through NatsEventPublisher, and it
 * returns success to the dispatcher in every case.
 */
using System.Text.Json;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles BackupStart. The one-argument constructor leaves _callbacks null, which makes the
/// handler log-only: it always returns Ok without acting on the command.
/// </summary>
public sealed class BackupStartHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    /// <summary>
    /// Each handler class in this file advertises exactly one distinct "backup." capability name.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.start" };
    public BackupStartHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupStartHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    /// <summary>
    /// HandleAsync reads envelope.BackupStart without checking which oneof case is set, so callers
    /// must route envelopes to this handler by matching Case.
    /// </summary>
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupStart;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupStart;
        _log.Agent($"[Backup] START job_id={cmd.JobId} plan_id={cmd.PlanId} trigger={cmd.Trigger}");
        // With no callbacks, logging is the whole effect and the command counts as succeeded.
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            // The callback's bool decides the outcome: true gives Ok, and false gives
            // BACKUP_START_FAILED. The catch below also takes an OperationCanceledException raised
            // through ct and turns it into BACKUP_START_EXCEPTION with the exception message.
            var ok = await _callbacks.OnBackupStartAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_START_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_START_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupCancel with the same shape as the start handler: log, then Ok if unbound,
/// otherwise map the callback's bool or exception to an outcome.
/// </summary>
public sealed class BackupCancelHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.cancel" };
    public BackupCancelHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupCancelHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupCancel;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupCancel;
        // The cancel reason is logged before any callback runs, so it is recorded even when the
        // callback later throws.
        _log.Agent($"[Backup] CANCEL job_id={cmd.JobId} reason={cmd.Reason}");
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            var ok = await _callbacks.OnBackupCancelAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_CANCEL_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_CANCEL_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupConfigPush and is the only handler here that checks the payload before dispatching
/// it.
/// </summary>
public sealed class BackupConfigPushHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.config" };
    public BackupConfigPushHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupConfigPushHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupConfigPush;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupConfigPush;
        _log.Agent($"[Backup] CONFIG_PUSH version={cmd.ConfigVersion} json_size={cmd.ConfigJson.Length}");
        // The parse only checks syntax. The JsonDocument is disposed straight away, and the
        // callback still receives the raw cmd. Malformed JSON fails with
        // INVALID_BACKUP_CONFIG_JSON before the callbacks check, so it is rejected even by an
        // unbound handler.
        try { using var _ = JsonDocument.Parse(cmd.ConfigJson); }
        catch (JsonException jex) { return HandlerOutcome.Fail("INVALID_BACKUP_CONFIG_JSON", jex.Message, retryable: false); }
        // Only JSON that parsed reaches this point. An unbound handler then accepts the config
        // without storing it.
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            var ok = await _callbacks.OnBackupConfigPushAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_CONFIG_PUSH_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_CONFIG_PUSH_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupRestore. It logs the restore id, the source job and the target path, then defers
/// to the callback exactly as the start handler does.
/// </summary>
public sealed class BackupRestoreHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.restore" };
    public BackupRestoreHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupRestoreHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupRestore;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupRestore;
        _log.Agent($"[Backup] RESTORE restore_id={cmd.RestoreId} src={cmd.SourceJobId} target={cmd.TargetPath}");
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            var ok = await _callbacks.OnBackupRestoreAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_RESTORE_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_RESTORE_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupVerify. Its log line carries both verify_id and job_id, which lets a verify run be
/// matched to the job it checks.
/// </summary>
public sealed class BackupVerifyHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.verify" };
    public BackupVerifyHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupVerifyHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupVerify;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupVerify;
        _log.Agent($"[Backup] VERIFY verify_id={cmd.VerifyId} job_id={cmd.JobId}");
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            var ok = await _callbacks.OnBackupVerifyAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_VERIFY_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_VERIFY_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupTestStorage. Only the test id and provider name are logged here; any other storage
/// details stay inside cmd.
/// </summary>
public sealed class BackupTestStorageHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.test_storage" };
    public BackupTestStorageHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupTestStorageHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupTestStorage;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupTestStorage;
        _log.Agent($"[Backup] TEST_STORAGE test_id={cmd.TestId} provider={cmd.StorageProvider}");
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            var ok = await _callbacks.OnBackupTestStorageAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_TEST_STORAGE_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_TEST_STORAGE_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupRestoreDenied. It logs the restore id and reason, then follows the same Ok, FAILED
/// or EXCEPTION mapping as the other handlers.
/// </summary>
public sealed class BackupRestoreDeniedHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.restore_denied" };
    public BackupRestoreDeniedHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupRestoreDeniedHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupRestoreDenied;
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupRestoreDenied;
        _log.Agent($"[Backup] RESTORE_DENIED restore_id={cmd.RestoreId} reason={cmd.Reason}");
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            var ok = await _callbacks.OnBackupRestoreDeniedAsync(cmd, ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("BACKUP_RESTORE_DENIED_FAILED", "Callback returned false", retryable: false);
        }
        catch (Exception ex) { return HandlerOutcome.Fail("BACKUP_RESTORE_DENIED_EXCEPTION", ex.Message, retryable: false); }
    }
}

/// <summary>
/// Handles BackupListFiles. Unlike the handlers above, it never returns a failed outcome and sends
/// errors back as a published file-list result keyed by CorrelationId.
/// </summary>
public sealed class BackupListFilesHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "backup.list_files" };
    public BackupListFilesHandler(Logger log) { _log = log; _callbacks = null; }
    public BackupListFilesHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BackupListFiles;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BackupListFiles;
        _log.Agent($"[Backup] LIST_FILES correlation={cmd.CorrelationId} src={cmd.SourceJobId}");
        // An unbound agent still answers the request: it publishes ok:false with AGENT_NOT_BOUND
        // and no entries, then returns Ok. An exception from this publish is not caught here and
        // leaves HandleAsync.
        if (_callbacks == null)
        {
            await NatsEventPublisher.PublishBackupFileListResultAsync(
                cmd.CorrelationId, cmd.SourceJobId, ok: false,
                errorCode: "AGENT_NOT_BOUND",
                errorMessage: "Agent has no backup callback registered",
                entries: null, ct);
            return HandlerOutcome.Ok();
        }
        try
        {
            // The callback's return value is not inspected. If the call completes without
            // throwing, the handler returns Ok and publishes nothing itself.
            await _callbacks.OnBackupListFilesAsync(cmd, ct);
            return HandlerOutcome.Ok();
        }
        catch (Exception ex)
        {
            // Only this handler logs callback exceptions as errors; the others carry the message
            // back in the failed outcome instead.
            _log.Error($"[Backup] LIST_FILES exception: {ex.Message}");
            // The error result is published on a best-effort basis: a failure while publishing is
            // swallowed, so the handler still returns normally.
            try
            {
                await NatsEventPublisher.PublishBackupFileListResultAsync(
                    cmd.CorrelationId, cmd.SourceJobId, ok: false,
                    errorCode: "LIST_FILES_EXCEPTION", errorMessage: ex.Message, entries: null, ct);
            }
            catch { /* best effort */ }
            // Ok is returned even after an exception, so the dispatcher sees success and the
            // requester learns of the error only through the published LIST_FILES_EXCEPTION
            // result.
            return HandlerOutcome.Ok();
        }
    }
}
