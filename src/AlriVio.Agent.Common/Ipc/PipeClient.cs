/*
 * Connects to the local named pipe "AlriVioAgent" and keeps reconnecting in a background loop that
 * Start() launches, exchanging one serialized IpcMessage per line. Each successful connect creates
 * a fresh pipe and auto-flushing writer, raises OnConnectionChanged(true), sends GET_STATUS, then
 * raises OnMessage for each line that deserializes. When reading ends or fails, Disconnect tears
 * down writer and pipe under the write lock, OnConnectionChanged(false) fires, and the loop waits
 * before retrying. Send and its wrappers write under the same lock and report false instead of
 * throwing. Dispose cancels the loop before disconnecting.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace AlriVio.Agent.Common.Ipc;

public sealed class PipeClient : IDisposable
{
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private readonly Logger _log = Logger.Instance;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _writeLock = new();

    public bool IsConnected => _pipe?.IsConnected ?? false;

    public event Action<IpcMessage>? OnMessage;
    public event Action<bool>? OnConnectionChanged;

    /// <summary>
    /// Start the connect/reconnect loop. The pipe is not connected in the
    /// constructor; callers invoke Start() when they want the loop running.
    /// </summary>
    public void Start()
    {
        _log.Agent("[PipeClient] Start() invoked, target pipe: AlriVioAgent");
        // The loop task is not awaited; this continuation only logs a fault, since nothing else
        // observes the task's exception.
        _ = ConnectLoop(_cts.Token).ContinueWith(t =>
        {
            if (t.IsFaulted)
                _log.Error($"[PipeClient] ConnectLoop task faulted: {t.Exception}");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Dispose()
    {
        // Cancelling first makes the loop's pending connect, read or delay end with cancellation,
        // so it exits instead of opening another pipe.
        _cts.Cancel();
        Disconnect();
        _cts.Dispose();
    }

    public bool Send(IpcMessage message)
    {
        // Returns false without writing when no pipe is open; nothing is queued for later.
        if (_pipe == null || !_pipe.IsConnected) return false;
        try
        {
            lock (_writeLock)
                _writer?.WriteLine(message.Serialize());
            return true;
        }
        catch { return false; }
    }

    public bool RequestStatus() => Send(IpcMessage.Create("GET_STATUS", null));

    public bool SendConsent(string sessionId, bool allowed)
        => Send(IpcMessage.Create("CONSENT_RESPONSE", new ConsentResponsePayload { SessionId = sessionId, Allowed = allowed }));

    /// <summary>
    /// Tell the agent service the outcome of an enrollment attempt.
    /// </summary>
    public bool SendEnrollmentResult(bool success, string agentId, string status, string? enrollmentId = null)
        => Send(IpcMessage.Create("ENROLLMENT_RESULT",
            new EnrollmentResultPayload { Success = success, AgentId = agentId, Status = status, EnrollmentId = enrollmentId }));

    /// <summary>
    /// Asks the agent service to enroll using the supplied enrollment code.
    /// </summary>
    public bool SendEnrollRequest(string code, string agentVersion, string? customServerUrl = null)
        => Send(IpcMessage.Create("ENROLL_REQUEST",
            new EnrollRequestPayload
            {
                Code = code,
                AgentVersion = agentVersion,
                CustomServerUrl = customServerUrl
            }));

    private async Task ConnectLoop(CancellationToken ct)
    {
        _log.Agent("[PipeClient] ConnectLoop starting");
        // Counts consecutive failed attempts; reset to 0 on a successful connect so the fast-retry
        // window applies again after each break.
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            attempt++;
            // Default wait between attempts; only the IOException path shortens it.
            int delayMs = 3000;
            try
            {
                _pipe = new NamedPipeClientStream(".", "AlriVioAgent", PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits up to 5000 ms; a timeout throws TimeoutException, which retries after the
                // default 3000 ms.
                await _pipe.ConnectAsync(5000, ct);
                attempt = 0;
                _writer = new StreamWriter(_pipe) { AutoFlush = true };
                _log.Agent("Connected to agent service via pipe");
                OnConnectionChanged?.Invoke(true);

                // The first message on every new connection is a GET_STATUS request.
                RequestStatus();

                // leaveOpen keeps the pipe alive when the reader is disposed; Disconnect is what
                // disposes it.
                using var reader = new StreamReader(_pipe, leaveOpen: true);
                while (!ct.IsCancellationRequested && _pipe.IsConnected)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // Null means the server closed its end; breaking falls through to Disconnect
                    // and a retry.
                    if (line == null) break;
                    var msg = IpcMessage.Deserialize(line);
                    // Lines that fail to deserialize are dropped without notice.
                    if (msg != null)
                        OnMessage?.Invoke(msg);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the loop directly, skipping Disconnect and
                // OnConnectionChanged(false) below; Dispose calls Disconnect itself.
                break;
            }
            catch (TimeoutException)
            {
                _log.Warning($"[PipeClient] Connect timeout (attempt {attempt}) — pipe 'AlriVioAgent' not reachable");
            }
            catch (IOException ioEx)
            {
                // Broken pipe state: retry fast for the first few attempts.
                _log.Warning($"[PipeClient] Pipe I/O error (attempt {attempt}): {ioEx.Message} (HResult=0x{ioEx.HResult:X8}) — retrying fast");
                // Example: the first five consecutive I/O failures retry after 200 ms; from the
                // sixth on the delay is 3000 ms until a connect succeeds.
                if (attempt <= 5) delayMs = 200;
            }
            catch (Exception ex)
            {
                _log.Error($"[PipeClient] Unexpected error (attempt {attempt}): {ex}");
            }

            // Runs after every non-cancel outcome, including a clean end of stream, so each cycle
            // starts with a new pipe.
            Disconnect();
            OnConnectionChanged?.Invoke(false);
            // A delay cancelled by Dispose ends the task as cancelled rather than faulted, so
            // Start's continuation does not log it.
            if (!ct.IsCancellationRequested)
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
        }
        _log.Agent("[PipeClient] ConnectLoop exiting");
    }

    private void Disconnect()
    {
        // Shares the lock with Send so disposal never overlaps a write.
        lock (_writeLock)
        {
            // Disposal errors on an already broken pipe are ignored; nulling the fields makes
            // IsConnected report false.
            try { _writer?.Dispose(); } catch { }
            try { _pipe?.Dispose(); } catch { }
            _writer = null;
            _pipe = null;
        }
    }
}
