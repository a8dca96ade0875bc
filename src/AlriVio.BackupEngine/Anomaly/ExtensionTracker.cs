using System.Text.Json;

namespace AlriVio.BackupEngine.Anomaly;

/// <summary>
/// Watches the file extensions of one backup against the extensions the plan's earlier backups
/// held (the history, a JSON array of extensions kept by AnomalyBaselineStore). When most files of
/// a job carry extensions never seen before, as after a ransomware rename, it raises
/// mass_extension_change.
/// </summary>
public sealed class ExtensionTracker
{
    private const int MinFiles = 20;
    private const double NewExtensionShareThreshold = 0.50;
    private const int MaxHistory = 1000;

    private readonly HashSet<string> _history;
    private readonly Dictionary<string, int> _current = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private int _totalFiles;
    private int _newExtensionFiles;

    public ExtensionTracker(string? historyJson = null)
    {
        var known = string.IsNullOrWhiteSpace(historyJson) ? null : JsonSerializer.Deserialize<List<string>>(historyJson);
        _history = new HashSet<string>(known ?? [], StringComparer.OrdinalIgnoreCase);
    }

    public void TrackFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        lock (_lock)
        {
            _totalFiles++;
            _current[ext] = _current.GetValueOrDefault(ext) + 1;
            // A plan with no history yet has nothing to compare against.
            if (_history.Count > 0 && !_history.Contains(ext)) _newExtensionFiles++;
        }
    }

    public AnomalySignal? GetSignal()
    {
        lock (_lock)
        {
            if (_totalFiles < MinFiles) return null;
            var share = (double)_newExtensionFiles / _totalFiles;
            if (share <= NewExtensionShareThreshold) return null;
            var top = _current.Where(kv => !_history.Contains(kv.Key))
                .OrderByDescending(kv => kv.Value).Take(5).Select(kv => $"{kv.Key} ({kv.Value})");
            return new AnomalySignal
            {
                Type        = "mass_extension_change",
                Severity    = "critical",
                Detail      = $"{_newExtensionFiles}/{_totalFiles} files have extensions not seen in earlier backups: {string.Join(", ", top)}",
                Threshold   = NewExtensionShareThreshold,
                ActualValue = share,
            };
        }
    }

    /// <summary>
    /// The history to keep for the next job: earlier extensions plus this job's, unless this job
    /// raised the signal (its new extensions must not become normal).
    /// </summary>
    public string BuildHistoryJson()
    {
        var flagged = GetSignal() != null;
        lock (_lock)
            return JsonSerializer.Serialize((flagged ? _history : _history.Union(_current.Keys, StringComparer.OrdinalIgnoreCase)).Take(MaxHistory).ToList());
    }
}
