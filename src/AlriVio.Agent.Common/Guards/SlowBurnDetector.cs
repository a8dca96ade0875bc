using System.Collections.Concurrent;
using System.Linq;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Detects sustained high-entropy file activity from a single process.
/// Rolling 60-min window of encrypted writes; evaluates 10/30/60-min windows.
/// Emits slow_burn_w10 (score 2), slow_burn_w30 (score 4), slow_burn_w60 (score 6).
/// Suppressed while the maintenance probe reports an active maintenance window.
/// 60-second re-emit cooldown per pid while the same tier persists.
/// </summary>
public sealed class SlowBurnDetector
{
    private static readonly Logger Log = Logger.Instance;
    private static readonly TimeSpan ReEmitInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Eviction waits 5 minutes past the 60-minute event window, so a pid is dropped only after all
    /// its events have aged out and it has stayed quiet.
    /// </summary>
    private static readonly TimeSpan EvictAfter = TimeSpan.FromMinutes(65);

    // Development directory path segments that indicate non-attack file activity.
    // Paths containing any of these segments are suppressed before classification.
    private static readonly HashSet<string> WhitelistSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "source", "repos", "GitHub", "GitLab",
    };

    /// <summary>
    /// The check matches whole path segments, not substrings, and ignores case.
    /// "C:\Users\a\source\x.txt" matches, but "resources" does not.
    /// </summary>
    private static bool IsWhitelistedPath(string path) =>
        path.Split(Path.DirectorySeparatorChar).Any(WhitelistSegments.Contains);

    private sealed class SbWindow
    {
        public int Pid { get; }
        public string? ProcessName { get; set; }
        public string? ProcessPath { get; set; }
        public bool? IsSigned { get; set; }
        public bool HasEncryptedWrite { get; set; }
        public DateTime LastActivity { get; set; }
        // Tracks the last tier emitted to detect re-escalation.
        public string? LastTier { get; set; }
        // Last emit time; enforces a minimum re-emit cooldown (ReEmitInterval).
        public DateTime LastEmit { get; set; }
        // Tracks the last tier suppressed by the maintenance probe so we log Agent-only once
        // per tier change rather than on every sweep.
        public string? LastSuppressedTier { get; set; }

        // Timestamps of high-entropy writes in the last 60 minutes.
        // Pruned to 60-min window on every Evaluate pass.
        public List<DateTime> Events { get; } = new();
        public object Lock { get; } = new();

        public SbWindow(int pid) { Pid = pid; }
    }

    public bool Enforce { get; set; }

    // Count thresholds; callers may override the defaults.
    public int ThresholdW10 { get; set; } = 30;
    public int ThresholdW30 { get; set; } = 60;
    public int ThresholdW60 { get; set; } = 100;

    private readonly ConcurrentDictionary<int, SbWindow> _windows = new();
    private readonly GuardEventBus _eventBus;
    // Optional probe that reports whether a maintenance window is active.
    private readonly Func<bool>? _maintenanceProbe;

    public SlowBurnDetector(GuardEventBus eventBus, Func<bool>? maintenanceProbe = null)
    {
        _eventBus = eventBus;
        _maintenanceProbe = maintenanceProbe;
    }

    // RecordHighEntropy ingests one high-entropy file write.
    // Key by pid. hasEncryptedWrite should be true when the underlying encrypted-write
    // detection succeeded, so the slow_burn event reads as encryption-sustained rather than
    // just high-entropy widespread.
    public void RecordHighEntropy(int pid, string? procName, string? procPath, bool? isSigned, string? filePath, bool hasEncryptedWrite, DateTime now)
    {
        // Events with no pid cannot be grouped per process, so they are dropped.
        if (pid <= 0) return;  // pid<=0 means unknown attribution; can't key the sliding window.
        // A null file path is tested as an empty string and so is never treated as allowlisted.
        if (IsWhitelistedPath(filePath ?? "")) return;

        // GetOrAdd can build a spare SbWindow under a race; only the stored one is locked and
        // used.
        var win = _windows.GetOrAdd(pid, _ => new SbWindow(pid));
        lock (win.Lock)
        {
            win.Events.Add(now);
            // Only set ProcessName/ProcessPath/IsSigned on first non-null value.
            // A pid-reuse race could overwrite attribution with a different process.
            win.ProcessName ??= procName;
            win.ProcessPath ??= procPath;
            // IsSigned, like the name and path, keeps the first known value. HasEncryptedWrite
            // only ever goes from false to true.
            if (!win.IsSigned.HasValue && isSigned.HasValue) win.IsSigned = isSigned;
            if (hasEncryptedWrite) win.HasEncryptedWrite = true;
            win.LastActivity = now;
        }
    }

    // Evaluate sweeps all windows. Each window's counts are computed from the
    // shared pruned event list. Maintenance probe suppresses all tiers when active.
    public void Evaluate(DateTime now)
    {
        // Two independent gates: (1) change detection — new lastTier always emits; (2) 60-second
        // re-emit cooldown — same tier under sustained load re-emits at most once per minute.

        var w10 = now.AddMinutes(-10);
        var w30 = now.AddMinutes(-30);
        var w60 = now.AddMinutes(-60);

        // Keys are collected here and removed after the loop, so the dictionary is not changed
        // while a window's lock is held.
        var toRemove = new List<int>();

        foreach (var kv in _windows)
        {
            var win = kv.Value;
            lock (win.Lock)
            {
                // Prune events older than 60 min.
                win.Events.RemoveAll(t => t < w60);

                // Evict stale pids.
                if (win.LastActivity < now - EvictAfter)
                {
                    toRemove.Add(kv.Key);
                    // Clear LastTier and LastEmit so a pid reused after eviction
                    // starts from a clean state.
                    win.LastTier = null;
                    win.LastEmit = default;
                    win.LastSuppressedTier = null;
                    continue;
                }

                if (win.Events.Count == 0)
                {
                    win.LastTier = null;
                    win.LastSuppressedTier = null;
                    continue;
                }

                // Count events in each window.
                int c10 = 0, c30 = 0;
                // Each window nests inside the next, so c10 <= c30 <= c60.
                int c60 = win.Events.Count; // all events are already within last 60 min (pruned above)
                foreach (var t in win.Events)
                {
                    if (t >= w30) c30++;
                    if (t >= w10) c10++;
                }

                // Determine which tier this window should be in.
                // Check in descending severity order.
                string? tier = null;
                int score = 0;

                // The most severe tier wins. For example, c10=40, c30=70 and c60=90 with the
                // default thresholds gives w30 with a score of 4.
                if (c60 >= ThresholdW60)
                {
                    tier = "slow_burn_w60";
                    score = 6;
                }
                else if (c30 >= ThresholdW30)
                {
                    tier = "slow_burn_w30";
                    score = 4;
                }
                else if (c10 >= ThresholdW10)
                {
                    tier = "slow_burn_w10";
                    score = 2;
                }

                if (tier == null)
                {
                    // No threshold met — reset so a new burst can re-trigger.
                    win.LastTier = null;
                    win.LastSuppressedTier = null;
                    continue;
                }

                // Gate 1 (change detection) + Gate 2 (re-emit cooldown).
                if (win.LastTier == tier && (now - win.LastEmit) < ReEmitInterval)
                    continue;

                // Maintenance suppression: log Agent-only; don't update LastTier so we re-check next cycle.
                if (_maintenanceProbe?.Invoke() ?? false)
                {
                    if (win.LastSuppressedTier != tier)
                    {
                        Log.Agent($"SlowBurn: suppressed {tier} pid={win.Pid} (maintenance window)");
                        win.LastSuppressedTier = tier;
                    }
                    continue;
                }
                // LastTier and LastEmit are updated in shadow mode too, so shadow logging follows
                // the same cooldown as real emits.
                win.LastSuppressedTier = null;

                win.LastTier = tier;
                win.LastEmit = now;

                if (!Enforce)
                {
                    Log.Agent($"SlowBurn SHADOW: would emit {tier} pid={win.Pid} ({win.ProcessName}) c10={c10} c30={c30} c60={c60}");
                    continue;
                }

                Log.Agent($"SlowBurn: emit {tier} pid={win.Pid} ({win.ProcessName}) c10={c10} c30={c30} c60={c60} score={score}");
                _eventBus.Publish(new GuardEvent
                {
                    Source = "bulk",
                    EventType = tier,
                    Pid = win.Pid,
                    ProcessName = win.ProcessName,
                    ProcessPath = win.ProcessPath,
                    IsSigned = win.IsSigned,
                    BaseScore = score,
                    HasEncryptedWrite = win.HasEncryptedWrite,
                    Metadata = new Dictionary<string, string>
                    {
                        ["c10"] = c10.ToString(),
                        ["c30"] = c30.ToString(),
                        ["c60"] = c60.ToString(),
                    },
                });
            }
        }

        // Evict stale pids outside the per-win lock.
        foreach (var pid in toRemove)
            _windows.TryRemove(pid, out _);
    }

    // Clear flushes all state on reset.
    public void Clear()
    {
        // Clearing while Evaluate runs is allowed by ConcurrentDictionary; a window being
        // evaluated at that moment finishes against a detached object.
        _windows.Clear();
    }
}
