/*
 * Counts recorded blocks and those above the entropy threshold, keeping both counters under one
 * lock so concurrent streaming calls stay consistent. RecordEntropy feeds it one block at a time.
 * GetSignal reports a critical signal only when at least ten blocks are recorded and the
 * high-entropy fraction exceeds the block threshold. Reset zeroes both counters.
 */
namespace AlriVio.BackupEngine.Anomaly;

/// <summary>
/// Tracks Shannon entropy across backup blocks and signals when a statistically
/// anomalous fraction of blocks have near-maximum entropy, indicating ransomware encryption.
/// </summary>
public sealed class EntropyAnalyzer
{
    private readonly double _entropyThreshold;
    private readonly double _blockPercentThreshold;
    private int _totalBlocks;
    private int _highEntropyBlocks;
    private readonly object _lock = new();

    public EntropyAnalyzer(double entropyThreshold = 0.95, double blockPercentThreshold = 0.50)
    {
        _entropyThreshold = entropyThreshold;
        _blockPercentThreshold = blockPercentThreshold;
    }

    public int TotalBlocks { get { lock (_lock) { return _totalBlocks; } } }
    public int HighEntropyBlocks { get { lock (_lock) { return _highEntropyBlocks; } } }
    public double CurrentHighEntropyRatio
    {
        get { lock (_lock) { return _totalBlocks == 0 ? 0 : (double)_highEntropyBlocks / _totalBlocks; } }
    }

    /// <summary>Records the normalized entropy of one block.</summary>
    public void RecordEntropy(double normalizedEntropy)
    {
        lock (_lock)
        {
            _totalBlocks++;
            // The comparison is strict, so with the default 0.95 a block at exactly 0.95 does not
            // count as high.
            if (normalizedEntropy > _entropyThreshold)
                _highEntropyBlocks++;
        }
    }

    /// <summary>True when the high-entropy fraction exceeds the threshold.</summary>
    public bool IsAnomalyDetected()
    {
        lock (_lock)
        {
            // With ten blocks, 6 high gives 0.6, which exceeds 0.50 and is detected, while 5 high
            // gives exactly 0.50, which is not.
            if (_totalBlocks < 10) return false; // not enough data
            return (double)_highEntropyBlocks / _totalBlocks > _blockPercentThreshold;
        }
    }

    public AnomalySignal? GetSignal()
    {
        // While the condition holds, each call builds a new signal, so callers such as CheckInline
        // have to de-duplicate it themselves.
        if (!IsAnomalyDetected()) return null;

        lock (_lock)
        {
            return new AnomalySignal
            {
                Type        = "high_entropy",
                Severity    = "critical",
                Detail      = $"Shannon entropy >{_entropyThreshold} detected in " +
                              $"{_highEntropyBlocks}/{_totalBlocks} blocks ({CurrentHighEntropyRatio:P1})",
                Threshold   = _entropyThreshold,
                ActualValue = CurrentHighEntropyRatio,
            };
        }
    }

    public void Reset()
    {
        lock (_lock) { _totalBlocks = 0; _highEntropyBlocks = 0; }
    }
}
