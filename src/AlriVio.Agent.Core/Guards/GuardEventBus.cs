using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// In-process bus that decouples detectors from the response pipeline. The
/// common event model tie-in: the FIM watcher, the bulk-change
/// scoring path, the entropy check and the canary all *produce*
/// <see cref="GuardEvent"/>s; the responder + reporter *consume* from a
/// single channel so the policy engine never sees a "watcher said X" or
/// "detector said Y" distinction beyond the event kind.
///
/// <para>
/// Channel is bounded with <see cref="BoundedChannelFullMode.DropOldest"/> —
/// under back-pressure the oldest queued events are dropped rather than
/// blocking the publishers.
/// </para>
/// </summary>
public sealed class GuardEventBus : IAsyncDisposable
{
    private readonly Channel<GuardEvent> _channel;
    private readonly Task _pumpTask;
    private readonly List<Func<GuardEvent, CancellationToken, Task>> _subscribers = new();
    private readonly object _subSync = new();
    private readonly CancellationTokenSource _pumpCts = new();

    public GuardEventBus(int capacity = 4096)
    {
        // With DropOldest, a full channel never makes WriteAsync wait. SingleReader holds because
        // only the pump reads.
        _channel = Channel.CreateBounded<GuardEvent>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        _pumpTask = Task.Run(PumpAsync);
    }

    /// <summary>
    /// Once DisposeAsync has completed the writer, this call fails with ChannelClosedException.
    /// </summary>
    public ValueTask PublishAsync(GuardEvent ev, CancellationToken ct = default)
        => _channel.Writer.WriteAsync(ev, ct);

    /// <summary>
    /// Registers an async handler that runs for every event. Returns an
    /// <see cref="IDisposable"/> that removes the subscriber on
    /// <c>Dispose()</c>. Subscribers run sequentially in registration
    /// order inside the pump task — keep them cheap.
    /// </summary>
    public IDisposable Subscribe(Func<GuardEvent, CancellationToken, Task> handler)
    {
        lock (_subSync) _subscribers.Add(handler);
        return new Subscription(this, handler);
    }

    private async Task PumpAsync()
    {
        try
        {
            while (await _channel.Reader.WaitToReadAsync(_pumpCts.Token).ConfigureAwait(false))
            {
                while (_channel.Reader.TryRead(out var ev))
                {
                    Func<GuardEvent, CancellationToken, Task>[] snapshot;
                    // Snapshot per event, so Subscribe or Dispose inside a handler can't break the
                    // loop. A handler removed mid-event still receives that event.
                    lock (_subSync) snapshot = _subscribers.ToArray();

                    foreach (var sub in snapshot)
                    {
                        // Each handler is awaited before the next, so one slow handler delays
                        // every later event.
                        try { await sub(ev, _pumpCts.Token).ConfigureAwait(false); }
                        catch { /* a sub failure mustn't take the pump down */ }
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* dispose flow */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer first stops new events entering. Cancelling then hands handlers a
        // cancelled token, and the pump ends at its next wait.
        _channel.Writer.TryComplete();
        _pumpCts.Cancel();
        try { await _pumpTask.ConfigureAwait(false); }
        catch { }
        _pumpCts.Dispose();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly GuardEventBus _bus;
        private readonly Func<GuardEvent, CancellationToken, Task> _handler;
        public Subscription(GuardEventBus bus, Func<GuardEvent, CancellationToken, Task> handler)
        {
            _bus = bus;
            _handler = handler;
        }
        public void Dispose()
        {
            // Removes one registration; a handler subscribed twice needs both subscriptions
            // disposed.
            lock (_bus._subSync) _bus._subscribers.Remove(_handler);
        }
    }
}
