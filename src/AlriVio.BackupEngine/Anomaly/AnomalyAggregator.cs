/*
 * Collects anomaly signals for one backup run from two sources. The first source is the entropy
 * and extension detectors, fed block by block and file by file while data streams and polled
 * through CheckInline. The second is an end-of-run comparison of dedup ratio, size and duration
 * against the plan's rolling averages. LoadRollingAverages and SetCurrentMetrics must run before
 * CheckCompletion and the two Build methods, because those read the fields they set. The flag
 * list, guarded by one lock, is the shared state that BuildSummary and
 * BuildUpdatedRollingAveragesJson both use to decide whether this run counts as clean.
 */
using System.Text.Json;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Anomaly;

public sealed class AnomalyAggregator
{
    private readonly EntropyAnalyzer            _entropy;
    private readonly ExtensionTracker           _extensions;
    /// <summary>
    /// Full signal objects in detection order; these are copied into the summary's Signals list.
    /// </summary>
    private readonly List<AnomalySignal>        _signals = [];
    /// <summary>
    /// Signal type names; any entry marks the run as potentially compromised, and CheckInline also
    /// uses them to report each inline signal only once.
    /// </summary>
    private readonly List<string>               _flags   = [];
    private readonly object                     _lock    = new();
    private readonly Logger                     _log     = Logger.Instance;

    // Signals accumulated across callbacks — populated before CheckCompletion()
    private double _rollingDedupAvg;
    /// <summary>
    /// Bytes, as the detail text divides it by 1073741824 to show GB.
    /// </summary>
    private long   _rollingSizeAvg;
    /// <summary>
    /// Seconds, as the detail text divides it by 60 to show minutes.
    /// </summary>
    private int    _rollingDurationAvg;
    /// <summary>
    /// How many earlier backups the averages cover; below 2, CheckCompletion skips every
    /// comparison.
    /// </summary>
    private int    _rollingBackupCount;
    private double _currentDedupRatio;
    private long   _currentSize;
    private int    _currentDurationSeconds;
    /// <summary>
    /// Job id of the most recent run that raised no flags, or null if there is none.
    /// </summary>
    private string? _lastCleanRestorePoint;

    public AnomalyAggregator(EntropyAnalyzer entropy, ExtensionTracker extensions)
    {
        _entropy    = entropy;
        _extensions = extensions;
    }

    public bool HasAnomalies { get { lock (_lock) { return _flags.Count > 0; } } }
    /// <summary>
    /// Returns a copy, so a caller holding it does not see flags added later.
    /// </summary>
    public IReadOnlyList<string> Flags  { get { lock (_lock) { return _flags.ToList().AsReadOnly(); } } }

    // ------------------------------------------------------------------
    // Called by the streamer pipeline to feed data in real time
    // ------------------------------------------------------------------

    public void RecordBlockEntropy(double normalizedEntropy) =>
        _entropy.RecordEntropy(normalizedEntropy);

    public void TrackFile(string filePath) =>
        _extensions.TrackFile(filePath);

    // ------------------------------------------------------------------
    // Called with metadata from done.json + rolling-averages.json
    // ------------------------------------------------------------------

    public void LoadRollingAverages(
        double dedupAvg, long sizeAvg, int durationAvg, int backupCount,
        string? lastCleanJobId)
    {
        _rollingDedupAvg        = dedupAvg;
        _rollingSizeAvg         = sizeAvg;
        _rollingDurationAvg     = durationAvg;
        _rollingBackupCount     = backupCount;
        _lastCleanRestorePoint  = lastCleanJobId;
    }

    public void SetCurrentMetrics(double dedupRatio, long totalSize, int durationSeconds)
    {
        _currentDedupRatio     = dedupRatio;
        _currentSize           = totalSize;
        _currentDurationSeconds = durationSeconds;
    }

    // ------------------------------------------------------------------
    // Evaluate signals — call after each callback batch
    // ------------------------------------------------------------------

    public List<AnomalySignal> CheckInline()
    {
        var newSignals = new List<AnomalySignal>();

        // Null until the analyzer has enough blocks and a high enough high-entropy fraction.
        var entropySignal = _entropy.GetSignal();
        if (entropySignal != null)
        {
            lock (_lock)
            {
                // Each batch may return the same entropy signal again, and this check keeps it
                // from being logged, stored or returned twice.
                if (!_flags.Contains("high_entropy"))
                {
                    _flags.Add("high_entropy");
                    _signals.Add(entropySignal);
                    newSignals.Add(entropySignal);
                    _log.Agent($"[Anomaly] HIGH ENTROPY detected: {entropySignal.Detail}");
                }
            }
        }

        // Handled the same way as the entropy signal, with a separate flag name.
        var extSignal = _extensions.GetSignal();
        if (extSignal != null)
        {
            lock (_lock)
            {
                if (!_flags.Contains("mass_extension_change"))
                {
                    _flags.Add("mass_extension_change");
                    _signals.Add(extSignal);
                    newSignals.Add(extSignal);
                    _log.Agent($"[Anomaly] MASS EXTENSION CHANGE: {extSignal.Detail}");
                }
            }
        }

        return newSignals;
    }

    public List<AnomalySignal> CheckCompletion()
    {
        var newSignals = new List<AnomalySignal>();
        // Averages from fewer than two earlier runs are not compared at all, so the method returns
        // an empty list.
        if (_rollingBackupCount < 2) return newSignals; // not enough history

        // Dedup ratio anomaly
        if (_rollingDedupAvg > 0 && _currentDedupRatio > 0)
        {
            // For example, an average of 0.40 and a current ratio of 0.15 give a drop of 1 − 0.375
            // = 0.625. That is above 0.50, so a critical signal is raised.
            var dropRatio = 1.0 - (_currentDedupRatio / _rollingDedupAvg);
            if (dropRatio > 0.50)
            {
                var signal = new AnomalySignal
                {
                    Type        = "dedup_anomaly",
                    Severity    = "critical",
                    Detail      = $"Dedup ratio dropped {dropRatio:P0} vs rolling average " +
                                  $"(current: {_currentDedupRatio:P1}, avg: {_rollingDedupAvg:P1})",
                    Threshold   = 0.50,
                    ActualValue = dropRatio,
                };
                lock (_lock) { _flags.Add("dedup_anomaly"); _signals.Add(signal); }
                newSignals.Add(signal);
                _log.Agent($"[Anomaly] DEDUP RATIO DROP: {signal.Detail}");
            }
        }

        // Size anomaly
        if (_rollingSizeAvg > 0)
        {
            // For example, an average of 10 GB and a current size of 35 GB give a ratio of 3.5,
            // which raises a warning. A current size of 0 gives a ratio of 0 and no signal.
            var sizeRatio = (double)_currentSize / _rollingSizeAvg;
            if (sizeRatio > 3.0)
            {
                var signal = new AnomalySignal
                {
                    Type        = "size_anomaly",
                    Severity    = "warning",
                    Detail      = $"Backup size {sizeRatio:F1}x larger than rolling average " +
                                  $"(current: {_currentSize / 1073741824.0:F2} GB, avg: {_rollingSizeAvg / 1073741824.0:F2} GB)",
                    Threshold   = 3.0,
                    ActualValue = sizeRatio,
                };
                lock (_lock) { _flags.Add("size_anomaly"); _signals.Add(signal); }
                newSignals.Add(signal);
                _log.Agent($"[Anomaly] SIZE ANOMALY: {signal.Detail}");
            }
        }

        // Duration anomaly
        if (_rollingDurationAvg > 0)
        {
            // For example, an average of 600 s and a current time of 2000 s give about 3.33, which
            // raises a warning. The minutes in the detail text use integer division, so 2000 s
            // shows as 33 min.
            var durationRatio = (double)_currentDurationSeconds / _rollingDurationAvg;
            if (durationRatio > 3.0)
            {
                var signal = new AnomalySignal
                {
                    Type        = "duration_anomaly",
                    Severity    = "warning",
                    Detail      = $"Backup duration {durationRatio:F1}x longer than rolling average " +
                                  $"(current: {_currentDurationSeconds / 60}min, avg: {_rollingDurationAvg / 60}min)",
                    Threshold   = 3.0,
                    ActualValue = durationRatio,
                };
                lock (_lock) { _flags.Add("duration_anomaly"); _signals.Add(signal); }
                newSignals.Add(signal);
                _log.Agent($"[Anomaly] DURATION ANOMALY: {signal.Detail}");
            }
        }

        return newSignals;
    }

    /// <summary>
    /// Build the AnomalySummary to include in done.json.
    /// </summary>
    public AnomalySummary BuildSummary(string currentJobId)
    {
        lock (_lock)
        {
            // Any flag, even a warning-level size or duration flag, marks the run compromised. The
            // restore point then falls back to the previous clean job; otherwise it is this job.
            var isCompromised = _flags.Count > 0;
            return new AnomalySummary
            {
                PotentiallyCompromised = isCompromised,
                LastCleanRestorePoint  = isCompromised ? _lastCleanRestorePoint : currentJobId,
                Flags                  = new List<string>(_flags),
                Signals                = new List<AnomalySignal>(_signals),
            };
        }
    }

    /// <summary>
    /// Build the rolling-averages.json payload to write back to the backup target.
    /// The backup count is capped at maxHistory.
    /// </summary>
    public string BuildUpdatedRollingAveragesJson(string currentJobId, int maxHistory = 5)
    {
        // The count never goes above maxHistory. For example, with a count of 4 and the default of
        // 5, the new count is 5, and it stays 5 on every later run.
        var newCount = Math.Min(_rollingBackupCount + 1, maxHistory);
        // A weighted mean that treats the old average as covering the stored count of runs. For
        // example, an average of 0.40 with a count of 4 and a current ratio of 0.15 gives (1.6 +
        // 0.15) / 5 = 0.35. Once the count is capped, each new run weighs 1/(cap+1).
        var newDedupAvg = _rollingBackupCount == 0
            ? _currentDedupRatio
            : (_rollingDedupAvg * _rollingBackupCount + _currentDedupRatio) / (_rollingBackupCount + 1);
        // Dividing by a double gives a floating-point quotient, and the cast back to long
        // truncates it.
        var newSizeAvg = _rollingBackupCount == 0
            ? _currentSize
            : (long)((_rollingSizeAvg * _rollingBackupCount + _currentSize) / (_rollingBackupCount + 1.0));
        var newDurationAvg = _rollingBackupCount == 0
            ? _currentDurationSeconds
            : (int)((_rollingDurationAvg * _rollingBackupCount + _currentDurationSeconds) / (_rollingBackupCount + 1.0));

        bool isClean;
        lock (_lock) { isClean = _flags.Count == 0; }

        // These property names are the keys AnomalyBaselineStore.Load reads from the
        // "rollingAverages" section.
        return JsonSerializer.Serialize(new
        {
            dedupAvg        = Math.Round(newDedupAvg, 4),
            sizeAvg         = newSizeAvg,
            durationAvg     = newDurationAvg,
            backupCount     = newCount,
            lastCleanJobId  = isClean ? currentJobId : _lastCleanRestorePoint,
        });
    }
}
