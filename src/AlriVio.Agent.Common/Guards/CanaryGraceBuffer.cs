namespace AlriVio.Agent.Common.Guards;

// Buffers a canary trip for N seconds. At expiry, the callback is invoked with the
// path and the result of the trip's corroboration predicate.
public sealed class CanaryGraceBuffer
{
    private readonly int _graceSeconds;
    private readonly Action<string, bool> _onExpire; // (path, hasCorroboration)
    private readonly object _lock = new();
    private readonly List<(string path, Func<bool> hasCorroboration, DateTime expiryUtc)> _pending = new();

    public CanaryGraceBuffer(int graceSeconds, Action<string, bool> onExpire)
    {
        _graceSeconds = graceSeconds;
        _onExpire = onExpire;
    }

    /// <summary>
    /// Queue a trip. hasCorroboration is evaluated when the trip expires.
    /// </summary>
    public void Queue(string path, Func<bool> hasCorroboration)
    {
        lock (_lock)
        {
            // dedupe on path
            if (_pending.Any(p => string.Equals(p.path, path, StringComparison.OrdinalIgnoreCase))) return;
            _pending.Add((path, hasCorroboration, DateTime.UtcNow.AddSeconds(_graceSeconds)));
        }
    }

    /// <summary>Flush anything past its expiry (or all, if force — for shutdown drain).</summary>
    public void FlushDue(bool force = false)
    {
        var now = DateTime.UtcNow;
        List<(string path, Func<bool> hasCorroboration, DateTime expiryUtc)> due;
        lock (_lock)
        {
            // Items are chosen and removed inside the lock with the same "now", but the callbacks
            // run outside it, so a callback can queue a new trip without deadlocking.
            due = _pending.Where(p => force || p.expiryUtc <= now).ToList();
            _pending.RemoveAll(p => force || p.expiryUtc <= now);
        }
        foreach (var d in due)
        {
            // The corroboration predicate runs only at this point, so it sees the state at expiry,
            // not at queue time.
            _onExpire(d.path, d.hasCorroboration());
        }
    }
}
