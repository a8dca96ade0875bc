using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Ipc;

/// <summary>
/// Agent-side local broadcast host: accepts zero or more tray subscribers on a
/// local channel (whatever the composed <see cref="IIpcTransportFactory"/>
/// provides) and forwards every frame to all connected clients. Each frame is
/// a small JSON envelope (type + UTC timestamp + the caller-supplied payload).
/// </summary>
/// <remarks>
/// Server-only — the control-channel server lives in its own sibling class.
/// The Agent does not subscribe to its own broadcast; the Tray consumes the
/// stream from a separate process.
///
/// A frame is sent to every connection in turn (sequential, not parallel).
/// A client whose send fails is dropped from the list so the next broadcast
/// skips it.
/// </remarks>
public sealed class StatusBroadcaster : IAsyncDisposable
{
    private readonly IIpcTransportFactory _transportFactory;
    private readonly IPlatformLogger _logger;
    private readonly string _channelName;
    private IIpcListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private readonly List<IIpcConnection> _clients = new();
    private readonly object _sync = new();

    public StatusBroadcaster(IIpcTransportFactory transportFactory, IPlatformLogger logger, string channelName = "status")
    {
        _transportFactory = transportFactory;
        _logger = logger;
        _channelName = channelName;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Stays null after a bind failure, so a later StartAsync retries the bind.
        if (_listener is not null) return; // already started
        // The token source is created before the bind; on failure it is kept, so PublishAsync and
        // StopAsync still see a started instance with no listener.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            _listener = _transportFactory.CreateListener(_channelName);
        }
        catch (System.Exception ex)
        {
            // Binding the local channel can fail. The broadcaster is advisory —
            // the Agent must still run without it, so don't let a bind failure
            // take the whole Agent down.
            _logger.Warning("ipc-broadcast", $"listener start failed (IPC likely disabled): {ex.Message}");
            return;
        }
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
        _logger.Info("ipc-broadcast", $"status broadcaster listening on channel='{_channelName}'");
        // Keeps the method async without real awaits; the accept loop runs detached.
        await Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Cancelling ends the accept loop, and the listener is disposed only after it exits so
        // AcceptAsync is not using a disposed listener.
        _cts.Cancel();

        try
        {
            if (_acceptLoop is not null)
                await _acceptLoop.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }

        // Disposing the listener releases the OS-level endpoint so a
        // subsequent StartAsync can rebind cleanly.
        if (_listener is not null)
        {
            try { await _listener.DisposeAsync().ConfigureAwait(false); } catch { }
            _listener = null;
        }

        List<IIpcConnection> toClose;
        lock (_sync)
        {
            toClose = _clients.ToList();
            _clients.Clear();
        }
        foreach (var client in toClose)
        {
            try { await client.DisposeAsync().ConfigureAwait(false); } catch { }
        }

        _cts.Dispose();
        // Clearing this returns PublishAsync to its early-exit state and lets StartAsync run
        // again.
        _cts = null;
    }

    /// <summary>
    /// Broadcasts a typed message to every currently-connected subscriber.
    /// </summary>
    public async Task PublishAsync<T>(string messageType, T payload, CancellationToken ct = default)
    {
        if (_cts is null) return;

        List<IIpcConnection> snapshot;
        // Sends work on a copy so the lock is never held across an await and accepts can add
        // clients meanwhile.
        lock (_sync) snapshot = _clients.ToList();
        if (snapshot.Count == 0) return; // no one's listening — skip the JSON work

        var envelope = new BroadcastEnvelope<T>
        {
            MessageType = messageType,
            CapturedAt = DateTime.UtcNow.ToString("O"),
            Payload = payload,
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOpts);
        var mem = new ReadOnlyMemory<byte>(bytes);

        // Send to each subscriber; any failure → drop and dispose that subscriber.
        foreach (var client in snapshot)
        {
            try
            {
                // Sequential send: one slow subscriber delays every later one in this frame, and
                // cancelling ct counts as a failure that drops the current client.
                await client.SendAsync(mem, ct).ConfigureAwait(false);
            }
            catch
            {
                // A client already removed by StopAsync is simply absent here; Remove returns
                // false and the second dispose is swallowed.
                lock (_sync) _clients.Remove(client);
                try { await client.DisposeAsync().ConfigureAwait(false); } catch { }
            }
        }
    }

    /// <summary>
    /// Number of live subscribers — diagnostic for logging / dev tools.
    /// </summary>
    public int ClientCount
    {
        get { lock (_sync) return _clients.Count; }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            try
            {
                var client = await _listener.AcceptAsync(ct).ConfigureAwait(false);
                lock (_sync) _clients.Add(client);
                _logger.Debug("ipc-broadcast", $"client connected (total={ClientCount})");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (System.Exception ex)
            {
                // Transient accept failure — backoff & retry rather than kill
                // the loop.
                _logger.Debug("ipc-broadcast", $"accept threw: {ex.Message}");
                // 250 ms pause so a listener that keeps failing does not spin the CPU.
                try { await Task.Delay(250, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// No explicit ignore condition, so a null payload is written as "payload":null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

/// <summary>
/// One frame emitted on the broadcast channel. Kept as a small
/// data-transfer shape so the Tray can parse it.
/// </summary>
public sealed class BroadcastEnvelope<T>
{
    [JsonPropertyName("type")]
    public string MessageType { get; set; } = "";

    [JsonPropertyName("capturedAt")]
    public string CapturedAt { get; set; } = "";

    /// <summary>
    /// Named by its attribute; the serializer's camelCase policy does not rename these keys.
    /// </summary>
    [JsonPropertyName("payload")]
    public T? Payload { get; set; }
}
