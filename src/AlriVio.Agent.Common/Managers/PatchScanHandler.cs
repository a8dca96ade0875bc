/*
 * Handles the patch scan command from the NATS command envelope by logging the request and
 * awaiting the scan callback supplied at construction. A true result maps to an Ok outcome, while
 * false and a thrown exception map to failures with distinct codes.
 */
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// patch.scan — синхронный запуск Patch-сканирования по NATS-команде
/// через IAgentCommandCallbacks.OnPatchScanAsync. Без callbacks handler отвечает OK.
/// </summary>
public sealed class PatchScanHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly IAgentCommandCallbacks? _callbacks;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "patch.scan" };

    public PatchScanHandler(Logger log) { _log = log; _callbacks = null; }
    public PatchScanHandler(Logger log, IAgentCommandCallbacks callbacks) { _log = log; _callbacks = callbacks; }

    /// <summary>
    /// Ties this handler to the PatchScan case of the envelope's command oneof.
    /// </summary>
    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.PatchScan;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        _log.Agent("[Patch] SCAN requested");
        if (_callbacks == null) return HandlerOutcome.Ok();
        try
        {
            // The token is passed through so that cancellation reaches the scan. An
            // OperationCanceledException is caught below like any other exception and reported as
            // PATCH_SCAN_EXCEPTION.
            var ok = await _callbacks.OnPatchScanAsync(ct);
            return ok ? HandlerOutcome.Ok() : HandlerOutcome.Fail("PATCH_SCAN_FAILED", "Callback returned false", false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("PATCH_SCAN_EXCEPTION", ex.Message, false);
        }
    }
}
