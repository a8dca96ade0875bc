/*
 * Keeps a bounded in-memory history of guard log entries built from GuardEvents, with alert
 * entries also carrying enrichment, and saves it to and restores it from one JSON file. Every
 * access to the list goes through a single lock, and readers get copies. Persist serialises a
 * snapshot outside the lock, and PersistIfDue throttles it to a configured interval. Load clears
 * the current entries, so anything added before it is discarded.
 */
using System.Text.Json;

namespace AlriVio.Agent.Common.Guards;

public sealed class GuardEventLog
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>
    /// Shared cap for Add, AddAlert and Load; when it is exceeded, the oldest entries (index 0) are
    /// removed first.
    /// </summary>
    private const int Capacity = 500;

    private readonly object _lock = new();
    private readonly List<GuardLogEntry> _entries = new();
    /// <summary>
    /// Set at construction, so the first PersistIfDue writes only after one full interval has
    /// passed.
    /// </summary>
    private DateTime _lastPersist = DateTime.UtcNow;

    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    /// <summary>Add a new event record.</summary>
    public void Add(GuardEvent evt, string action)
    {
        var entry = new GuardLogEntry
        {
            Timestamp = evt.Timestamp,
            Source = evt.Source,
            EventType = evt.EventType,
            ProcessName = evt.ProcessName,
            Pid = evt.Pid,
            Score = evt.BaseScore,
            Action = action,
            AffectedFile = evt.AffectedFile,
        };

        // At 500 entries, adding one gives 501 and the loop removes exactly one, keeping the count
        // at or below Capacity.
        lock (_lock)
        {
            _entries.Add(entry);
            // Bound memory — drop oldest beyond cap
            while (_entries.Count > Capacity)
                _entries.RemoveAt(0);
        }
    }

    /// <summary>Add an alert record. Same as Add but with enrichment.</summary>
    public void AddAlert(GuardEvent evt, string action, AlertEnrichment enrichment)
    {
        // Empty enrichment lists are stored as null. Non-empty ones are assigned by reference, so
        // the entry holds the same list instances.
        var entry = new GuardLogEntry
        {
            Timestamp = evt.Timestamp,
            Source = evt.Source,
            EventType = evt.EventType,
            ProcessName = evt.ProcessName,
            Pid = evt.Pid,
            Score = evt.BaseScore,
            Action = action,
            AffectedFile = evt.AffectedFile,
            TriggeredDetectors = enrichment.TriggeredDetectors.Count > 0 ? enrichment.TriggeredDetectors : null,
            TopAffectedFiles = enrichment.TopAffectedFiles.Count > 0 ? enrichment.TopAffectedFiles : null,
            ProcessTree = enrichment.ProcessTree
        };

        lock (_lock)
        {
            _entries.Add(entry);
            while (_entries.Count > Capacity)
                _entries.RemoveAt(0);
        }
    }

    /// <summary>Get last N events.</summary>
    public List<GuardLogEntry> GetRecent(int count = 50)
    {
        lock (_lock)
        {
            // With 120 entries and count 50, start is 70 and entries 70 through 119 are returned.
            // A count above the total gives start 0. A negative count makes start exceed Count,
            // and GetRange then throws.
            var start = Math.Max(0, _entries.Count - count);
            return [.. _entries.GetRange(start, _entries.Count - start)];
        }
    }

    /// <summary>Get all events.</summary>
    public List<GuardLogEntry> GetAll()
    {
        // Returns a copy, so callers can iterate it without holding the lock.
        lock (_lock)
            return [.. _entries];
    }

    // ---- Persistence ----

    /// <summary>
    /// Persist if last persist was more than 5 min ago; otherwise no-op.
    /// </summary>
    public void PersistIfDue()
    {
        lock (_lock)
        {
            if ((DateTime.UtcNow - _lastPersist).TotalSeconds < Constants.GuardEventLogPersistIntervalSec)
                return;
        }
        Persist();
    }

    public void Persist()
    {
        List<GuardLogEntry> snapshot;
        // Only the copy is taken under the lock, so serialisation and disk IO do not block Add.
        lock (_lock)
            snapshot = [.. _entries];

        try
        {
            Directory.CreateDirectory(Constants.GuardStateDir);
            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
            {
                WriteIndented = false // compact
            });
            // Writing to a .tmp file and then moving it over the target replaces the log file
            // whole.
            var tmp = Constants.GuardEventLogPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, Constants.GuardEventLogPath, overwrite: true);
            // Updated only after a successful move, so a failed write is attempted again on the
            // next PersistIfDue.
            lock (_lock)
                _lastPersist = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Log.Error($"GuardEventLog.Persist failed: {ex.Message}");
        }
    }

    public void Load()
    {
        if (!File.Exists(Constants.GuardEventLogPath)) return;

        try
        {
            var json = File.ReadAllText(Constants.GuardEventLogPath);
            var loaded = JsonSerializer.Deserialize<List<GuardLogEntry>>(json);
            // A JSON null document deserialises to null and leaves the existing entries untouched.
            if (loaded is null) return;

            int loadedCount;
            lock (_lock)
            {
                _entries.Clear();
                // Filter out very old entries
                var cutoff = DateTime.UtcNow.AddDays(-7);
                // Only entries newer than seven days before the current UTC time are kept.
                foreach (var e in loaded)
                    if (e.Timestamp > cutoff)
                        _entries.Add(e);
                // If more than 500 survive the filter, the earliest in file order are dropped.
                while (_entries.Count > Capacity)
                    _entries.RemoveAt(0);
                loadedCount = _entries.Count;
            }
            Log.Agent($"GuardEventLog loaded {loadedCount} entries from disk");
        }
        catch (Exception ex)
        {
            Log.Error($"GuardEventLog.Load failed: {ex.Message}");
        }
    }
}
