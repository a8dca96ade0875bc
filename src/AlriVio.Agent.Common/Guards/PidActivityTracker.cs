/*
 * Collects per-process file events and, on each Evaluate call, turns counts over recent time spans
 * into bulk GuardEvents on the event bus. RecordEvent appends each event to the process's
 * PidWindow under that window's lock and forwards entropy-spike and encrypted-write events to
 * SlowBurn. Evaluate prunes the lists by age, counts entries by activity type, publishes an event
 * for each signal that reaches its threshold, evicts idle processes and then runs
 * SlowBurn.Evaluate. Each signal's label is kept in the window's emitted sets, so it publishes
 * once until activity falls below five entries.
 */
using System.Collections.Concurrent;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Tracks per-process file activity with two sliding windows (short 60s, long 300s).
/// Emits bulk behavior signals when thresholds are exceeded.
/// </summary>
public sealed class PidActivityTracker
{
    private static readonly Logger Log = Logger.Instance;
    private readonly GuardEventBus _eventBus;

    public SlowBurnDetector SlowBurn { get; }

    /// <summary>Cloud-root scope predicate. Set by the agent host; when null,
    /// all paths are treated as non-cloud.</summary>
    public Func<string, bool>? IsCloudPath { get; set; }

    /// <summary>
    /// One PidWindow per PID, created on that PID's first event and removed by Evaluate once the
    /// PID has had no event for five minutes.
    /// </summary>
    private readonly ConcurrentDictionary<int, PidWindow> _windows = new();

    // Thresholds (short window 60s)
    public int ThresholdRenameShort { get; set; } = 30;
    /// <summary>
    /// Evaluate compares every threshold with &gt;=, so a count equal to the value fires; for
    /// example, exactly 50 modifies within 60 seconds publish mass_modify.
    /// </summary>
    public int ThresholdModifyShort { get; set; } = 50;
    public int ThresholdEntropyShort { get; set; } = 10;
    public int ThresholdMassEncryption { get; set; } = 5;
    public int ThresholdExtFloodShort { get; set; } = 20;

    // Thresholds (long window 300s)
    public int ThresholdRenameLong { get; set; } = 10;
    /// <summary>
    /// ThresholdDirSweep is checked against distinct directories touched in the last 30 seconds,
    /// not against the 300-second list.
    /// </summary>
    public int ThresholdDirSweep { get; set; } = 5;

    public PidActivityTracker(GuardEventBus eventBus, Func<bool>? maintenanceProbe = null)
    {
        _eventBus = eventBus;
        // SlowBurn receives the optional maintenance probe.
        SlowBurn = new SlowBurnDetector(eventBus, maintenanceProbe);
    }

    public void RecordEvent(int pid, string? processName, string? processPath, bool? isSigned,
        string filePath, FileActivityType activityType, string? newExtension = null)
    {
        // GetOrAdd keeps the identity passed with the first event; the next lines fill only the
        // identity fields that are still null, so later values never overwrite earlier ones.
        var window = _windows.GetOrAdd(pid, _ => new PidWindow(pid, processName, processPath, isSigned));

        if (processName is not null && window.ProcessName is null) window.ProcessName = processName;
        if (processPath is not null && window.ProcessPath is null) window.ProcessPath = processPath;
        if (isSigned.HasValue && !window.IsSigned.HasValue) window.IsSigned = isSigned;

        var now = DateTime.UtcNow;
        var entry = new ActivityEntry
        {
            Timestamp = now,
            Type = activityType,
            FilePath = filePath,
            NewExtension = newExtension,
        };

        lock (window.Lock)
        {
            // The same entry goes into both lists; Evaluate prunes them with different cutoffs, so
            // the long list keeps entries for 300 seconds and the short list for 60.
            window.ShortWindow.Add(entry);
            window.LongWindow.Add(entry);
            window.LastActivity = now;

            // HasEncryptedWrite is never reset in this class, so it stays true for the life of the
            // window.
            if (activityType == FileActivityType.EncryptedWrite)
                window.HasEncryptedWrite = true;

            // Flip PidWindow.InCloudRoot on the first cloud-rooted event for
            // this PID. Once true, it stays true for the life of the window.
            if (!window.InCloudRoot && (IsCloudPath?.Invoke(filePath) ?? false))
                window.InCloudRoot = true;

            // Every event type records its directory, so directory_sweep counts any activity, not
            // only renames; a null directory, as for a root path, is skipped.
            var dir = Path.GetDirectoryName(filePath);
            if (dir is not null)
                window.RecentDirectories.Add((now, dir));
        }

        // Cross-window: high-entropy events feed SlowBurnDetector
        if (activityType == FileActivityType.EntropySpike || activityType == FileActivityType.EncryptedWrite)
            SlowBurn.RecordHighEntropy(pid, processName, processPath, isSigned, filePath,
                activityType == FileActivityType.EncryptedWrite, now);
    }

    /// <summary>Called periodically to evaluate windows and emit bulk signals.</summary>
    public void Evaluate()
    {
        var now = DateTime.UtcNow;
        var shortCutoff = now.AddSeconds(-60);
        var longCutoff = now.AddSeconds(-300);
        var sweepCutoff = now.AddSeconds(-30);
        // Eviction goes by LastActivity rather than list sizes; because the long span is also 300
        // seconds, an evicted window's lists are already empty.
        var evictCutoff = now.AddMinutes(-5);

        var toEvict = new System.Collections.Generic.List<int>();

        foreach (var kvp in _windows)
        {
            var pid = kvp.Key;
            var w = kvp.Value;

            lock (w.Lock)
            {
                w.ShortWindow.RemoveAll(e => e.Timestamp < shortCutoff);
                w.LongWindow.RemoveAll(e => e.Timestamp < longCutoff);
                w.RecentDirectories.RemoveAll(d => d.Time < sweepCutoff);

                if (w.LastActivity < evictCutoff) { toEvict.Add(pid); continue; }

                // Count events in short window
                int shortRenames = 0, shortModifies = 0, shortEntropy = 0, shortEncrypt = 0;
                // Renames are counted per new extension, case-insensitively, so .LOCKED and
                // .locked add to the same flood count.
                var shortExtCounts = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (var e in w.ShortWindow)
                {
                    switch (e.Type)
                    {
                        case FileActivityType.Rename: shortRenames++; if (e.NewExtension is not null) { shortExtCounts.TryGetValue(e.NewExtension, out var c); shortExtCounts[e.NewExtension] = c + 1; } break;
                        case FileActivityType.Modify: shortModifies++; break;
                        case FileActivityType.EntropySpike: shortEntropy++; break;
                        case FileActivityType.EncryptedWrite: shortEncrypt++; break;
                    }
                }

                // entropy_spike counts both EntropySpike and EncryptedWrite entries, while
                // mass_encryption counts only the latter; with the defaults, five encrypted writes
                // alone fire mass_encryption but not entropy_spike, which needs 10.
                var totalHighEntropy = shortEntropy + shortEncrypt;

                // Emit short-window signals (avoid double-fire via EmittedShort set)
                if (shortRenames >= ThresholdRenameShort && !w.EmittedShort.Contains("mass_rename"))
                { EmitBulkEvent(w, "mass_rename", 2, shortRenames, "short_60s"); w.EmittedShort.Add("mass_rename"); }

                if (shortModifies >= ThresholdModifyShort && !w.EmittedShort.Contains("mass_modify"))
                { EmitBulkEvent(w, "mass_modify", 1, shortModifies, "short_60s"); w.EmittedShort.Add("mass_modify"); }

                if (totalHighEntropy >= ThresholdEntropyShort && !w.EmittedShort.Contains("entropy_spike"))
                { EmitBulkEvent(w, "entropy_spike", 2, totalHighEntropy, "short_60s"); w.EmittedShort.Add("entropy_spike"); }

                if (shortEncrypt >= ThresholdMassEncryption && !w.EmittedShort.Contains("mass_encryption"))
                { EmitBulkEvent(w, "mass_encryption", 5, shortEncrypt, "short_60s"); w.EmittedShort.Add("mass_encryption"); }

                // Extension flood
                foreach (var kv in shortExtCounts)
                {
                    var ext = kv.Key;
                    var count = kv.Value;
                    // Each extension has its own emitted label, so floods of two different
                    // extensions within the same 60 seconds publish two events.
                    if (count >= ThresholdExtFloodShort && !w.EmittedShort.Contains("ext_flood_" + ext))
                    {
                        var evt = new GuardEvent
                        {
                            Source = "bulk",
                            EventType = "extension_flood",
                            Pid = pid,
                            ProcessName = w.ProcessName,
                            ProcessPath = w.ProcessPath,
                            IsSigned = w.IsSigned,
                            BaseScore = 3,
                            HasEncryptedWrite = w.HasEncryptedWrite,
                            InCloudRoot = w.InCloudRoot,
                            Metadata = new() { ["dominantNewExtension"] = ext, ["count"] = count.ToString() },
                        };
                        _eventBus.Publish(evt);
                        w.EmittedShort.Add("ext_flood_" + ext);
                    }
                }

                // Long-window checks
                var longRenames = w.LongWindow.Count(e => e.Type == FileActivityType.Rename);
                // Stored under the label slow_rename in EmittedLong but published as mass_rename
                // with windowType long_300s. Example: 12 renames within a minute stay under the
                // short threshold of 30 yet reach the long threshold of 10, so only this
                // long-window event fires.
                if (longRenames >= ThresholdRenameLong && !w.EmittedLong.Contains("slow_rename"))
                { EmitBulkEvent(w, "mass_rename", 2, longRenames, "long_300s"); w.EmittedLong.Add("slow_rename"); }

                // Directory sweep
                var distinctDirs = w.RecentDirectories.Select(d => d.Dir).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // The sweep label is kept in EmittedShort, so the short-list reset below clears
                // it, not the 30-second span it measures.
                if (distinctDirs >= ThresholdDirSweep && !w.EmittedShort.Contains("dir_sweep"))
                {
                    var evt = new GuardEvent
                    {
                        Source = "bulk",
                        EventType = "directory_sweep",
                        Pid = pid,
                        ProcessName = w.ProcessName,
                        ProcessPath = w.ProcessPath,
                        IsSigned = w.IsSigned,
                        BaseScore = 3,
                        HasEncryptedWrite = w.HasEncryptedWrite,
                        InCloudRoot = w.InCloudRoot,
                        Metadata = new() { ["directoriesSwept"] = distinctDirs.ToString() },
                    };
                    _eventBus.Publish(evt);
                    w.EmittedShort.Add("dir_sweep");
                }

                // Reset emitted sets when window empties
                if (w.ShortWindow.Count < 5) w.EmittedShort.Clear();
                // Each emitted set clears only when its list holds fewer than five entries, so a
                // signal can fire again after activity drops off and then rises; while five or
                // more entries remain, it stays silent.
                if (w.LongWindow.Count < 5) w.EmittedLong.Clear();
            }
        }

        foreach (var kv in toEvict) _windows.TryRemove(kv, out _);
        // SlowBurn runs after all windows, with the same now that produced the cutoffs above.
        SlowBurn.Evaluate(now);
    }

    /// <summary>
    /// The count passed in is the number of matching events in the list, so several events on one
    /// file each add to filesAffected.
    /// </summary>
    private void EmitBulkEvent(PidWindow w, string eventType, int baseScore, int count, string windowType)
    {
        var evt = new GuardEvent
        {
            Source = "bulk",
            EventType = eventType,
            Pid = w.Pid,
            ProcessName = w.ProcessName,
            ProcessPath = w.ProcessPath,
            IsSigned = w.IsSigned,
            BaseScore = baseScore,
            HasEncryptedWrite = w.HasEncryptedWrite,
            InCloudRoot = w.InCloudRoot,
            Metadata = new() { ["filesAffected"] = count.ToString(), ["windowType"] = windowType },
        };
        _eventBus.Publish(evt);
    }

    public void Clear()
    {
        _windows.Clear();
        SlowBurn.Clear();
    }
}

/// <summary>
/// Per-PID state; RecordEvent and Evaluate read and write its lists and emitted sets under Lock.
/// </summary>
internal class PidWindow
{
    public int Pid { get; }
    public string? ProcessName { get; set; }
    public string? ProcessPath { get; set; }
    public bool? IsSigned { get; set; }
    public bool HasEncryptedWrite { get; set; }
    public bool InCloudRoot { get; set; }
    public DateTime LastActivity { get; set; }
    public object Lock { get; } = new();

    public List<ActivityEntry> ShortWindow { get; } = new();
    public List<ActivityEntry> LongWindow { get; } = new();
    public List<(DateTime Time, string Dir)> RecentDirectories { get; } = new();

    public HashSet<string> EmittedShort { get; } = new();
    public HashSet<string> EmittedLong { get; } = new();

    public PidWindow(int pid, string? processName, string? processPath, bool? isSigned)
    { Pid = pid; ProcessName = processName; ProcessPath = processPath; IsSigned = isSigned; }
}

/// <summary>
/// One file event; NewExtension is read only for Rename entries.
/// </summary>
internal class ActivityEntry
{
    public DateTime Timestamp { get; init; }
    public FileActivityType Type { get; init; }
    public string FilePath { get; init; } = "";
    public string? NewExtension { get; init; }
}
