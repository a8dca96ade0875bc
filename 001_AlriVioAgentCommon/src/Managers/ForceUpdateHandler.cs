using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles FORCE_UPDATE WS command — pull-update-now trigger.
/// Forwards "trigger-poll-now" over the AlriVioUpdater named-pipe IPC,
/// returns Ok once the updater answered, Fail(UPDATER_UNREACHABLE) if the
/// service isn't running (e.g., agent on pre-1.8.0 fleet without updater).
/// </summary>
public sealed class ForceUpdateHandler : ICommandHandler
{
    private const string UpdaterPipeName = "AlriVio.Updater";

    public IReadOnlyCollection<string> Capabilities { get; } = ["lifecycle.force_update"];

    private readonly Logger _log;

    public ForceUpdateHandler(Logger log)
    {
        _log = log;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.ForceUpdate;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var payload = envelope.ForceUpdate; // Alrivio.Agent.V1.ForceUpdateCommand
        _log.Agent($"[Lifecycle] FORCE_UPDATE runId={payload.RunId} target={payload.TargetVersion}");

        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", UpdaterPipeName,
                PipeDirection.InOut);

            // ConnectAsync with a 2000 ms timeout throws TimeoutException when no server pipe
            // appears, which is mapped to UPDATER_UNREACHABLE below.
            await pipe.ConnectAsync(2000, ct);

            // Values are JSON-escaped so quotes or backslashes in the run id or version cannot
            // break the message; the trailing newline frames it as one line for the updater.
            var msg = $"{{\"op\":\"trigger-poll-now\",\"payload\":{{\"runId\":\"{JsonEncodedText.Encode(payload.RunId)}\",\"targetVersion\":\"{JsonEncodedText.Encode(payload.TargetVersion)}\"}}}}\n";
            var bytes = Encoding.UTF8.GetBytes(msg);
            await pipe.WriteAsync(bytes, ct);
            await pipe.FlushAsync(ct);

            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            // The reply is only logged, never checked; any answer, or null when the pipe closes
            // first, counts as success.
            var ack = await reader.ReadLineAsync(ct);
            _log.Agent($"[Lifecycle] FORCE_UPDATE forwarded to updater: {ack}");
            return HandlerOutcome.Ok();
        }
        catch (TimeoutException)
        {
            return HandlerOutcome.Fail(
                "UPDATER_UNREACHABLE",
                "AlriVioUpdater service not running on this host (likely pre-1.8.0 fleet — use legacy update)",
                retryable: false);
        }
        catch (Exception ex)
        {
            return HandlerOutcome.Fail("FORCE_UPDATE_EXCEPTION", ex.Message, retryable: false);
        }
    }
}
