/*
 * RunAsync creates a fresh server instance for each accept. It hands the connected stream to
 * HandleConnectionAsync without awaiting it, so the next accept starts at once while earlier
 * clients are still being served. The handler then owns the stream and always disconnects and
 * disposes it. Accept errors are logged and retried after a short delay, and cancellation ends the
 * loop.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using AlriVio.Agent.Updater.Logging;

// Named-pipe IPC server: each connection carries one JSON request line and
// gets one JSON response line back. All ops are routed through a single
// IpcOpDispatcher.

namespace AlriVio.Agent.Updater.Service.Ipc;

public sealed class NamedPipeServer : IDisposable
{
    /// <summary>Name of the updater's IPC pipe, as clients connect to it.</summary>
    public const string PipeName = Config.UpdaterConfig.PipeName;

    private readonly string _pipeName;
    private readonly IpcOpDispatcher _dispatcher;
    private bool _disposed;

    public NamedPipeServer(string pipeName, IpcOpDispatcher dispatcher)
    {
        _pipeName = pipeName;
        _dispatcher = dispatcher;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // Allowing the maximum instance count lets a new instance listen while earlier
                // connections are still being handled.
                server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(cancellationToken);
                // Fire-and-forget: the handler catches everything itself, so its task never faults
                // unobserved.
                _ = HandleConnectionAsync(server, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // This instance was never handed to a handler, so it must be disposed here.
                server?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                FileLogger.Warn($"ipc named-pipe accept: {ex.Message}");
                server?.Dispose();
                // The 100 ms pause keeps repeated failures from spinning the loop. A cancellation
                // during the pause exits the loop.
                try { await Task.Delay(100, cancellationToken); } catch { break; }
            }
        }
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            // leaveOpen keeps the pipe open after the reader is disposed, so the response can
            // still be written. A buffer size of -1 selects the default.
            using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
            var line = await reader.ReadLineAsync(ct);
            // Null means the client closed the pipe without sending a line.
            if (line == null) return;

            IpcResponse response;
            try
            {
                var req = System.Text.Json.JsonSerializer.Deserialize<IpcRequest>(line, IpcJson.Options);
                // Deserialize yields null for the JSON literal null, which is reported as an empty
                // body.
                response = req == null ? IpcResponse.Failure("BAD_REQUEST", "request body empty") : _dispatcher.Dispatch(req);
            }
            catch (System.Text.Json.JsonException ex)
            {
                response = IpcResponse.Failure("BAD_REQUEST", "invalid JSON: " + ex.Message);
            }

            // The trailing newline frames the response, so the client can read it as a single
            // line.
            var bytes = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(response, IpcJson.Options) + "\n");
            await server.WriteAsync(bytes, ct);
            await server.FlushAsync(ct);
        }
        catch
        {
            // Connection died mid-request — pipe is dead either way; no response to write back.
        }
        finally
        {
            // Disconnect can throw if the client has already gone; that is ignored so Dispose
            // still runs.
            try { server.Disconnect(); } catch { }
            server.Dispose();
        }
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls harmless.
        if (_disposed) return;
        _disposed = true;
    }
}
