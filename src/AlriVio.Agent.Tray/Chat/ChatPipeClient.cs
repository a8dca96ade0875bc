using System.IO.Pipes;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.Chat;

/// <summary>
/// Chat bridge to the remote-session process the service spawned (REMOTE_PROCESS_SPAWNED). It
/// connects to that process's pipe "AlriVioChat-{pid}" and speaks the agent pipe's framing, one
/// <see cref="IpcMessage"/> per line: CHAT_HELLO {technicianName} and CHAT_MESSAGE {text} come in,
/// CHAT_REPLY {text} goes out. The end of the stream raises Disconnected.
/// </summary>
public sealed class ChatPipeClient : IDisposable
{
    private readonly int _pid;
    private readonly CancellationTokenSource _cts = new();
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;

    public event Action<string>? Hello;
    public event Action<string>? IncomingMessage;
    public event Action? Disconnected;

    public ChatPipeClient(int pid) => _pid = pid;

    public string PipeName => $"AlriVioChat-{_pid}";

    public void Start() => _ = RunAsync(_cts.Token);

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The spawned process may still be starting, so it gets a while to open its pipe.
            await _pipe.ConnectAsync(30_000, ct);
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
            using var reader = new StreamReader(_pipe, leaveOpen: true);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                var msg = IpcMessage.Deserialize(line);
                var fields = msg?.GetPayload<Dictionary<string, string>>();
                if (msg?.Type == "CHAT_HELLO") Hello?.Invoke(fields?.GetValueOrDefault("technicianName") ?? "");
                else if (msg?.Type == "CHAT_MESSAGE") IncomingMessage?.Invoke(fields?.GetValueOrDefault("text") ?? "");
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { Logger.Instance.Warning($"[Chat] {PipeName}: {ex.Message}"); }
        Disconnected?.Invoke();
    }

    public async Task SendReplyAsync(string text)
    {
        if (_writer is null) return;
        await _writer.WriteLineAsync(IpcMessage.Create("CHAT_REPLY", new { text }).Serialize());
    }

    public void Dispose()
    {
        _cts.Cancel();
        _pipe?.Dispose();
    }
}
