using System.Threading.Channels;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Event bus for guard events. Multiple writers produce events; one consumer
/// reads batches for processing.
///
/// Implementation: Channel&lt;T&gt; BCL primitive; bounded at 1000 events.
/// Overflow behaviour: DropOldest — getting slightly stale events is preferred
/// to blocking the producer.
/// </summary>
public sealed class GuardEventBus : IDisposable
{
    private static readonly Logger Log = Logger.Instance;

    private const int Capacity = 1000;

    private readonly Channel<GuardEvent> _channel;
    private readonly CancellationTokenSource _cts = new();
    private volatile bool _disposed;

    public GuardEventBus()
    {
        // DropOldest makes a full channel evict its oldest queued event instead of blocking
        // writers. SingleReader=true holds only while one consumer calls ReadBatchAsync.
        _channel = Channel.CreateBounded<GuardEvent>(new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
    }

    public ChannelReader<GuardEvent> Reader => _channel.Reader;

    public int Count => _channel.Reader.Count;

    /// <summary>
    /// Count is approximate — .NET channel Reader.Count is not synchronised with
    /// writes, so the value can be stale by one or two events under load. Good
    /// enough for a watermark signal used only for logging.
    /// </summary>
    public bool IsHighWatermark => Count > 800;

    /// <summary>
    /// Returns false once disposed or after Stop has completed the writer. Under DropOldest a full
    /// channel does not refuse the write, so a full channel alone does not cause a false return
    /// here.
    /// </summary>
    public bool Publish(GuardEvent evt)
    {
        if (_disposed) return false;
        if (!_channel.Writer.TryWrite(evt))
        {
            Log.Error($"GuardEventBus: channel full, dropped event {evt.Source}/{evt.EventType}");
            return false;
        }
        if (IsHighWatermark)
            Log.Agent($"GuardEventBus: high watermark ({Count}/{Capacity})");
        return true;
    }

    /// <summary>
    /// Read up to <paramref name="maxBatch"/> events. Waits until at least one
    /// event is available or <paramref name="maxWaitMs"/> elapses (returns empty
    /// list on timeout — caller loops again). After the first event, drains
    /// further events already queued without blocking.
    /// </summary>
    public async Task<List<GuardEvent>> ReadBatchAsync(int maxBatch = 50, int maxWaitMs = 100)
    {
        var batch = new List<GuardEvent>(maxBatch);
        var token = _cts.Token;

        try
        {
            // The linked source ends the first-event wait on either the timeout or Stop, so one
            // catch handles both cases.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // For example, maxWaitMs=100 ends the wait after 100 ms and returns an empty list.
            timeoutCts.CancelAfter(maxWaitMs);

            // Wait for the first event (or timeout / external cancel)
            try
            {
                var first = await _channel.Reader.ReadAsync(timeoutCts.Token);
                batch.Add(first);
            }
            catch (OperationCanceledException)
            {
                return batch; // empty — caller loops again
            }

            // Drain additional events without blocking
            while (batch.Count < maxBatch && _channel.Reader.TryRead(out var next))
                batch.Add(next);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ChannelClosedException)
        {
            // Channel completed (shutdown) — return whatever we have
        }

        return batch;
    }

    /// <summary>Cancel pending reads and complete the channel.</summary>
    public void Stop()
    {
        // Cancelling first wakes a pending ReadAsync before the channel is marked complete.
        _cts.Cancel();
        _channel.Writer.TryComplete();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Stop, so Publish calls from this point return false instead of
        // writing to a completed channel.
        _disposed = true;
        Stop();
        _cts.Dispose();
    }
}
