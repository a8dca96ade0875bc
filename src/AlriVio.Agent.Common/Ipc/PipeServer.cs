/*
 * Hosts the "AlriVioAgent" named pipe and serves any number of local clients, each wrapped in a
 * PipeClientConnection. AcceptLoop creates a new server instance per connection, authorizes the
 * peer through IpcCallerValidator, adds it to the shared client list and starts a ReadLoop that
 * raises OnMessage for each line that deserializes into an IpcMessage. Broadcasts copy the list
 * under _clientsLock and send outside it; a client whose send throws is removed and disposed, as
 * is any client whose read loop ends. Stop cancels the accept and read loops and disposes every
 * connection.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace AlriVio.Agent.Common.Ipc;

public sealed class PipeServer : IDisposable
{
    private readonly Logger _log = Logger.Instance;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guarded by _clientsLock; each entry owns its pipe stream and is disposed when removed.
    /// </summary>
    private readonly List<PipeClientConnection> _clients = new();
    private readonly object _clientsLock = new();

    public event Action<PipeClientConnection, IpcMessage>? OnMessage;
    public event Action<PipeClientConnection>? OnClientConnected;

    public int ClientCount { get { lock (_clientsLock) return _clients.Count; } }
    public bool HasClients { get { lock (_clientsLock) return _clients.Count > 0; } }

    public void Start()
    {
        _ = AcceptLoop(_cts.Token);
    }

    /// <summary>Ends the accept loop and drops every connected client.</summary>
    public void Stop()
    {
        _cts.Cancel();
        lock (_clientsLock)
        {
            // Disposing the streams ends pending reads; each ReadLoop then calls RemoveClient,
            // which finds nothing to remove but disposes again, and PipeClientConnection.Dispose
            // swallows errors from the repeat.
            foreach (var c in _clients) c.Dispose();
            _clients.Clear();
        }
    }

    public void Dispose()
    {
        Stop();
        _cts.Dispose();
    }

    public void Broadcast(IpcMessage message)
    {
        // Copying under the lock lets sends run without holding it, since RemoveClient takes the
        // same lock.
        PipeClientConnection[] snapshot;
        lock (_clientsLock)
            snapshot = _clients.ToArray();

        foreach (var client in snapshot)
        {
            // Sends here are sequential and synchronous on the caller's thread; BroadcastAsync is
            // the parallel form.
            try { client.Send(message); }
            catch { RemoveClient(client); }
        }
    }

    /// <summary>
    /// Async fanout: sends to every connected client in parallel and drops
    /// any client whose send fails.
    /// </summary>
    public async Task BroadcastAsync(IpcMessage message, CancellationToken ct = default)
    {
        PipeClientConnection[] snapshot;
        lock (_clientsLock)
            snapshot = _clients.ToArray();

        // Returns at once when no clients are connected.
        if (snapshot.Length == 0) return;

        // Fan out to all connected clients in parallel.
        var tasks = new List<Task>(snapshot.Length);
        foreach (var client in snapshot)
        {
            var c = client; // capture per-iteration
            // If ct is already cancelled, Task.Run yields a cancelled task and WhenAll below
            // throws; a cancellation raised inside SendAsync is caught instead and removes that
            // client.
            tasks.Add(Task.Run(async () =>
            {
                try { await c.SendAsync(message, ct).ConfigureAwait(false); }
                catch { RemoveClient(c); }
            }, ct));
        }
        // Completes once every send has finished or removed its client.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public void Send(PipeClientConnection client, IpcMessage message)
    {
        // A throwing send drops the client, just as in a broadcast.
        try { client.Send(message); }
        catch { RemoveClient(client); }
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        _log.Agent("Pipe server starting");
        while (!ct.IsCancellationRequested)
        {
            // Non-null only while this loop owns the stream, so the catch blocks dispose it only
            // before ownership moves to a client.
            NamedPipeServerStream? stream = null;
            try
            {
                stream = CreatePipeStream();
                // Each iteration creates a fresh server instance and waits for one client;
                // MaxAllowedServerInstances lets several connections stay open at once.
                await stream.WaitForConnectionAsync(ct);

                // Drop pipe peers that the caller validator does not authorize.
                if (!IpcCallerValidator.TryAuthorize(stream, out var sidDescription))
                {
                    _log.Warning($"[Ipc] Rejecting unauthorised pipe peer ({sidDescription})");
                    // Rejected peers are disconnected and the loop moves on to the next
                    // connection.
                    try { stream.Disconnect(); } catch { }
                    try { stream.Dispose(); } catch { }
                    stream = null;
                    continue;
                }

                _log.Agent($"Tray client connected via pipe ({sidDescription})");

                var client = new PipeClientConnection(stream);
                stream = null; // ownership transferred to client
                // Added before the handler and read loop start, so the handler's sends and any
                // broadcast can reach it.
                lock (_clientsLock) _clients.Add(client);

                // Handler exceptions are logged and stop neither the accept loop nor this client.
                try { OnClientConnected?.Invoke(client); }
                catch (Exception ex) { _log.Error($"OnClientConnected handler failed: {ex.Message}"); }

                // Not awaited, so the next accept begins at once; the read loop removes its client
                // itself when it ends.
                _ = ReadLoop(client, ct);
            }
            catch (OperationCanceledException) { try { stream?.Dispose(); } catch { } break; }
            catch (Exception ex)
            {
                try { stream?.Dispose(); } catch { }
                _log.Error($"Pipe accept error: {ex.Message}");
                // Waits one second after an unexpected accept failure; if ct cancels during the
                // delay, the exception escapes and the discarded task ends cancelled.
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task ReadLoop(PipeClientConnection client, CancellationToken ct)
    {
        try
        {
            using var reader = new StreamReader(client.Stream, leaveOpen: true);
            while (!ct.IsCancellationRequested && client.Stream.IsConnected)
            {
                var line = await reader.ReadLineAsync(ct);
                // Null means the client closed its end.
                if (line == null) break;
                var msg = IpcMessage.Deserialize(line);
                // Lines that fail to deserialize are skipped; handlers run on this read loop, so a
                // slow handler delays reading for that client only.
                if (msg != null)
                    OnMessage?.Invoke(client, msg);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Error($"Pipe read error: {ex.Message}"); }
        finally
        {
            // Removes and disposes the connection whether the client closed, reading failed or the
            // server stopped.
            RemoveClient(client);
            _log.Agent("Tray client disconnected");
        }
    }

    private void RemoveClient(PipeClientConnection client)
    {
        // Remove does nothing when the client is already gone, for example after Stop cleared the
        // list; Dispose still runs.
        lock (_clientsLock) _clients.Remove(client);
        client.Dispose();
    }

    /// <summary>
    /// Builds the agent pipe with a DACL that admits LocalSystem, local
    /// Administrators, and interactive sessions only.
    /// </summary>
    private static NamedPipeServerStream CreatePipeStream()
    {
        // Pipe ACLs exist only on Windows; elsewhere the pipe is a Unix socket without one.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream("AlriVioAgent", PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // SYSTEM and Administrators get full control; interactive-logon users get ReadWrite only,
        // enough to exchange messages but not to change the pipe's security.
        var sec = new PipeSecurity();
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        // Windows path applies that security at creation through NamedPipeServerStreamAcl, with
        // 4096-byte buffers in each direction.
        return NamedPipeServerStreamAcl.Create(
            "AlriVioAgent",
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 4096,
            outBufferSize: 4096,
            pipeSecurity: sec);
    }
}

/// <summary>
/// Wraps one accepted server pipe with an auto-flushing line writer; Send and SendAsync share one
/// SemaphoreSlim so sync and async writes to this client never interleave.
/// </summary>
public sealed class PipeClientConnection : IDisposable
{
    internal NamedPipeServerStream Stream { get; }
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    internal PipeClientConnection(NamedPipeServerStream stream)
    {
        Stream = stream;
        // leaveOpen lets Dispose close the writer and stream separately, in its own order.
        _writer = new StreamWriter(stream, leaveOpen: true) { AutoFlush = true };
    }

    public void Send(IpcMessage message)
    {
        // A SemaphoreSlim rather than a lock, because SendAsync must hold it across an await.
        _writeLock.Wait();
        try { _writer.WriteLine(message.Serialize()); }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Async variant of Send used by <see cref="PipeServer.BroadcastAsync"/>.
    /// </summary>
    public async Task SendAsync(IpcMessage message, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await _writer.WriteLineAsync(message.Serialize().AsMemory(), ct).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    public void Dispose()
    {
        // Dispose the writer first so any pending flush happens before the
        // underlying stream goes away; failures are swallowed.
        try { _writer.Dispose(); } catch { }
        try { Stream.Dispose(); } catch { }
        try { _writeLock.Dispose(); } catch { }
    }
}
