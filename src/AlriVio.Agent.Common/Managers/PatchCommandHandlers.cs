/*
 * Five command handlers for patch operations, one per command case carried in the envelope. Each
 * logs the command's key fields and, if a callback object was given at construction, hands the
 * command to the matching callback method. A true result from the callback becomes success, and
 * false becomes a failure with a fixed code and message. An exception thrown by the callback also
 * becomes a failure, carrying the exception's message. Install and uninstall reject an empty KB
 * list before any callback runs. A handler built with only a logger reports success without acting
 * on the command.
 */
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles the PatchInstall case. It is the only handler here besides uninstall that validates its
/// input before delegating.
/// </summary>
public sealed class PatchInstallHandler : ICommandHandler
{
    /// <summary>
    /// Each handler here declares exactly one fixed capability string.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "patch.install" };
    private readonly Logger _log;
    /// <summary>
    /// Null when the logger-only constructor is used. HandleAsync then skips delegation and returns
    /// Ok.
    /// </summary>
    private readonly IAgentCommandCallbacks? _callbacks;
    
    public PatchInstallHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }
    
    public PatchInstallHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }
    
    /// <summary>
    /// HandleAsync reads envelope.PatchInstall directly, so callers must pass only envelopes whose
    /// set case equals this value.
    /// </summary>
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.PatchInstall;
    
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.PatchInstall;
        // Logging comes before validation, so even a rejected command with kbs=0 leaves a log
        // line.
        _log.Agent($"[Patch] INSTALL kbs={cmd.Kbs.Count} reboot={cmd.RebootIfRequired} maxRuntime={cmd.MaxRuntimeMin}min");
        
        // This check runs whether or not callbacks exist, so an empty list fails as NO_KBS even in
        // logger-only mode, and a callback never receives zero KBs.
        if (cmd.Kbs.Count == 0)
        {
            return HandlerOutcome.Fail("NO_KBS", "Patch install requires at least one KB", false);
        }
        
        // If callbacks are registered, delegate to them
        if (_callbacks != null)
        {
            try
            {
                var result = await _callbacks.OnPatchInstallAsync(cmd, ct);
                // A callback that returns false yields PATCH_INSTALL_FAILED with a generic
                // message, because the callback gives no reason.
                return result ? HandlerOutcome.Ok() : HandlerOutcome.Fail("PATCH_INSTALL_FAILED", "Callback returned false", false);
            }
            catch (Exception ex)
            {
                // The catch takes every exception, including cancellation raised through ct, so
                // nothing escapes HandleAsync and the failure text is ex.Message.
                return HandlerOutcome.Fail("PATCH_INSTALL_EXCEPTION", ex.Message, false);
            }
        }
        
        // Reached only when no callbacks were supplied. It reports success even though nothing was
        // installed.
        return HandlerOutcome.Ok();
    }
}

/// <summary>
/// Handles the PatchApprove case. Unlike install, it does not check the KB list, so an empty list
/// reaches the callback or returns Ok.
/// </summary>
public sealed class PatchApproveHandler : ICommandHandler
{
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "patch.approve" };
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    
    public PatchApproveHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }
    
    public PatchApproveHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }
    
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.PatchApprove;
    
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.PatchApprove;
        // Only the KB count is logged, not the KB identifiers.
        _log.Agent($"[Patch] APPROVE kbs={cmd.Kbs.Count}");
        
        // If callbacks are registered, delegate to them
        if (_callbacks != null)
        {
            try
            {
                var result = await _callbacks.OnPatchApproveAsync(cmd, ct);
                return result ? HandlerOutcome.Ok() : HandlerOutcome.Fail("PATCH_APPROVE_FAILED", "Callback returned false", false);
            }
            catch (Exception ex)
            {
                // As with install, any exception, cancellation included, is turned into a failure
                // outcome rather than rethrown.
                return HandlerOutcome.Fail("PATCH_APPROVE_EXCEPTION", ex.Message, false);
            }
        }
        
        return HandlerOutcome.Ok();
    }
}

/// <summary>
/// Handles the PatchCancel case. The command carries only a reason string, which is logged and not
/// validated.
/// </summary>
public sealed class PatchCancelHandler : ICommandHandler
{
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "patch.cancel" };
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    
    public PatchCancelHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }
    
    public PatchCancelHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }
    
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.PatchCancel;
    
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.PatchCancel;
        _log.Agent($"[Patch] CANCEL reason={cmd.Reason}");
        
        // If callbacks are registered, delegate to them
        if (_callbacks != null)
        {
            try
            {
                var result = await _callbacks.OnPatchCancelAsync(cmd, ct);
                // The callback's bool alone decides the outcome. The reason is not checked here.
                return result ? HandlerOutcome.Ok() : HandlerOutcome.Fail("PATCH_CANCEL_FAILED", "Callback returned false", false);
            }
            catch (Exception ex)
            {
                return HandlerOutcome.Fail("PATCH_CANCEL_EXCEPTION", ex.Message, false);
            }
        }
        
        return HandlerOutcome.Ok();
    }
}

/// <summary>
/// Handles the PatchSetAutoUpdate case, passing the enabled flag and reason through to the callback
/// unchanged.
/// </summary>
public sealed class PatchSetAutoUpdateHandler : ICommandHandler
{
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "patch.auto_update_control" };
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    
    public PatchSetAutoUpdateHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }
    
    public PatchSetAutoUpdateHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }
    
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.PatchSetAutoUpdate;
    
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.PatchSetAutoUpdate;
        _log.Agent($"[Patch] SET_AUTO_UPDATE enabled={cmd.Enabled} reason={cmd.Reason}");
        
        // If callbacks are registered, delegate to them
        if (_callbacks != null)
        {
            try
            {
                var result = await _callbacks.OnPatchSetAutoUpdateAsync(cmd, ct);
                // False from the callback gives PATCH_SET_AUTO_UPDATE_FAILED whether enabling or
                // disabling was requested.
                return result ? HandlerOutcome.Ok() : HandlerOutcome.Fail("PATCH_SET_AUTO_UPDATE_FAILED", "Callback returned false", false);
            }
            catch (Exception ex)
            {
                return HandlerOutcome.Fail("PATCH_SET_AUTO_UPDATE_EXCEPTION", ex.Message, false);
            }
        }
        
        return HandlerOutcome.Ok();
    }
}

/// <summary>
/// Handles the PatchUninstall case. It mirrors install: same logged fields, the same empty-KB
/// rejection, and its own failure codes.
/// </summary>
public sealed class PatchUninstallHandler : ICommandHandler
{
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "patch.uninstall" };
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    
    public PatchUninstallHandler(Logger log)
    {
        _log = log;
        _callbacks = null;
    }
    
    public PatchUninstallHandler(Logger log, IAgentCommandCallbacks callbacks)
    {
        _log = log;
        _callbacks = callbacks;
    }
    
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.PatchUninstall;
    
    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.PatchUninstall;
        _log.Agent($"[Patch] UNINSTALL kbs={cmd.Kbs.Count} reboot={cmd.RebootIfRequired} maxRuntime={cmd.MaxRuntimeMin}min");
        
        // The check comes first, so Kbs=[] returns NO_KBS before OnPatchUninstallAsync would be
        // called.
        if (cmd.Kbs.Count == 0)
        {
            return HandlerOutcome.Fail("NO_KBS", "Patch uninstall requires at least one KB", false);
        }
        
        // If callbacks are registered, delegate to them
        if (_callbacks != null)
        {
            try
            {
                var result = await _callbacks.OnPatchUninstallAsync(cmd, ct);
                return result ? HandlerOutcome.Ok() : HandlerOutcome.Fail("PATCH_UNINSTALL_FAILED", "Callback returned false", false);
            }
            catch (Exception ex)
            {
                return HandlerOutcome.Fail("PATCH_UNINSTALL_EXCEPTION", ex.Message, false);
            }
        }
        
        // Without callbacks, an uninstall with at least one KB is reported as successful without
        // any action.
        return HandlerOutcome.Ok();
    }
}
