using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles FORCE_UPDATE WS command — pull-update-now trigger.
/// Forwards "trigger-poll-now" over the AlriVioUpdater named-pipe IPC,
/// returns Ok once the updater answered ok, Fail(UPDATER_UNREACHABLE) if the
/// service isn't running (e.g., agent on pre-1.8.0 fleet without updater), and
/// Fail(FORCE_UPDATE_EXCEPTION) when it refused (e.g. TRIGGER_FAILED) or closed without an answer.
/// </summary>
public sealed class ForceUpdateHandler : ICommandHandler
{
    private const string UpdaterPipeName = "AlriVio.Updater";

    public IReadOnlyCollection<string> Capabilities { get; } = ["lifecycle.force_update"];

    private readonly Logger _log;
    private readonly string _pipeName;

    public ForceUpdateHandler(Logger log, string pipeName = UpdaterPipeName)
    {
        _log = log;
        _pipeName = pipeName;
    }

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.ForceUpdate;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var payload = envelope.ForceUpdate; // Alrivio.Agent.V1.ForceUpdateCommand
        _log.Agent($"[Lifecycle] FORCE_UPDATE runId={payload.RunId} target={payload.TargetVersion}");

        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", _pipeName,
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
            // Only an {"ok":true,...} answer counts as success; a refusal or a pipe closed
            // without an answer fails below.
            var ack = await reader.ReadLineAsync(ct);
            _log.Agent($"[Lifecycle] FORCE_UPDATE forwarded to updater: {ack}");
            using var reply = JsonDocument.Parse(ack ?? throw new IOException("updater closed the pipe without an answer"));
            if (!reply.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException($"updater refused trigger-poll-now: {ack}");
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

    /// <summary>
    /// Tells the updater this build is up: it listens on AlriVio.Updater.health only while an update
    /// it applied is on probation, and rolls back when no line with "healthy":true arrives. The
    /// service calls this once when it is running; false when no probation listener appears in time.
    /// </summary>
    public static async Task<bool> SendHealthSignalAsync(TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", UpdaterPipeName + ".health", PipeDirection.InOut);
            await pipe.ConnectAsync(timeout, ct);
            await pipe.WriteAsync(Encoding.UTF8.GetBytes("{\"healthy\":true}\n"), ct);
            await pipe.FlushAsync(ct);
            return true;
        }
        catch (Exception) { return false; }
    }
}
