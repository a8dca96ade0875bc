namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// Accumulates weighted evidence of an in-progress ransomware attack,
/// decays it over time, and fires a single "tripped" signal when the
/// cumulative score crosses the threshold.
/// <para>
/// Weighting (score delta per event):
/// <list type="bullet">
/// <item>Canary touch: +80 — guaranteed attack.</item>
/// <item>Suspicious extension dropped: +60 — classic .lock/.encrypted.</item>
/// <item>Burst of rename/encrypt — strong but could be a bulk rename.</item>
/// <item>High-entropy overwrite: +30 — ambiguous alone.</item>
/// </list>
/// A single event rarely crosses the threshold alone. It takes a timeline.
/// </para>
/// </summary>
public sealed class ScoringEngine
{
    private readonly object _sync = new();
    private double _score;
    private DateTime _lastUpdateUtc = DateTime.UtcNow;
    private bool _tripped;

    /// <summary>Score at which the guard fires the response.</summary>
    public int TripThreshold { get; init; } = 100;

    /// <summary>Half-life of a score — older evidence decays so that
    /// a long-forgotten suspicious burst doesn't stack with a fresh one.</summary>
    public TimeSpan DecayHalfLife { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>After a trip, the score must fall to this fraction of the
    /// threshold before the engine re-arms.</summary>
    public double ResetThresholdRatio { get; init; } = 0.5;

    public double CurrentScore
    {
        // Reading the score applies decay and moves _lastUpdateUtc forward. Because decay is
        // exponential, splitting it across several reads gives the same total as one read.
        get { lock (_sync) { Decay(DateTime.UtcNow); return _score; } }
    }

    /// <summary>Add N points. Returns true iff this add crosses the threshold AND
    /// the engine was not already tripped.</summary>
    public bool Add(int delta)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            Decay(now);
            // Decay is applied before the delta, so new evidence is added at full weight.
            _score += delta;
            _lastUpdateUtc = now;

            if (_tripped)
            {
                // After trip, require significant cooling before re-arming.
                if (_score > TripThreshold * ResetThresholdRatio) return false;
                _tripped = false;
            }

            // The comparison is inclusive: reaching exactly TripThreshold trips the engine.
            if (_score >= TripThreshold)
            {
                _tripped = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>Manual reset.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _score = 0;
            _tripped = false;
            _lastUpdateUtc = DateTime.UtcNow;
        }
    }

    private void Decay(DateTime now)
    {
        var elapsed = now - _lastUpdateUtc;
        // If the clock steps backwards, elapsed is negative. In that case the timestamp is reset
        // and no decay is applied, rather than growing the score.
        if (elapsed <= TimeSpan.Zero || _score <= 0)
        {
            _lastUpdateUtc = now;
            return;
        }

        // Exponential decay: score * 0.5 ^ (elapsed / halfLife)
        var halfLives = elapsed.TotalSeconds / DecayHalfLife.TotalSeconds;
        // Example with a 10 min half-life: 100 points left for 25 min become 100 × 0.5^2.5, about
        // 17.7.
        var factor = Math.Pow(0.5, halfLives);
        _score *= factor;
        _lastUpdateUtc = now;
    }
}
