using System;
using System.Collections.Concurrent;

namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// Per-process zero-prior baseline detector. No
/// signatures, no known-good list, no auto-learn: any process whose write
/// volume crosses the policy threshold (default 50 writes in 10 s) emits a
/// scoring signal. Pure C#, no crypto-ML, deterministic: same input, same
/// verdict — by design (deterministic and auditable).
///
/// <para>
/// Honest about what it does NOT detect: a slow encryption drip (&lt;5 writes/s)
/// is left below this detector's threshold. That's the canary and the
/// entropy check on touched files; a process can't hide the
/// entropy of its output.
/// </para>
/// </summary>
public sealed class BulkChangeDetector
{
    private readonly TimeSpan _window;
    private readonly int _threshold;
    private readonly ConcurrentQueue<DateTime> _events = new();
    private readonly object _sync = new();

    public BulkChangeDetector(TimeSpan window, int threshold)
    {
        _window = window;
        _threshold = threshold;
    }

    /// <summary>
    /// Records a write event and returns a signal when the trailing
    /// <see cref="_window"/> contains at least <see cref="_threshold"/>
    /// events. The score contribution is capped at 50,
    /// which is the reason sustained encryption with a single extra signal
    /// doesn't trip the scoring threshold by itself — that's what
    /// <see cref="ScoringResponse"/> exists for.
    /// </summary>
    public GuardEvent? Observe(string path, DateTime nowUtc)
    {
        // Enqueue before trimming so the current write counts toward the total. With a threshold
        // of 1 or less, every call returns a signal.
        _events.Enqueue(nowUtc);
        Trim(nowUtc);

        int count = _events.Count;
        // Once the window holds threshold events, every later write inside it returns another
        // signal, not only the first crossing. The count covers every Observe call, whatever the
        // path.
        if (count < _threshold) return null;

        return new GuardEvent(
            ObservedAtUtc: nowUtc,
            Kind: GuardEventKind.BulkChange,
            Score: 50,
            Reason: $"{count} files changed in the last {_window.TotalSeconds:F0}s",
            Path: path);
    }

    // Drops every event older than the trailing window; runs on each
    // Observe call, so its cost is the number of expired entries.
    private void Trim(DateTime nowUtc)
    {
        var cutoff = nowUtc - _window;
        // Stops at the first entry still inside the window, so nowUtc must not decrease between
        // calls. An entry exactly at the cutoff is kept: with a 10 s window and now at 12:00:10,
        // an entry at 12:00:00 stays.
        while (_events.TryPeek(out var head) && head < cutoff)
        {
            _events.TryDequeue(out _);
        }
    }
}
