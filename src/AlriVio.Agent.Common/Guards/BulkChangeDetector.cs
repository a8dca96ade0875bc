using AlriVio.Agent.Common;

namespace AlriVio.Agent.Common.Guards;

// FileSystemWatcher on the monitored folders of every user profile,
// plus the roots of ready network drives when enabled.

public sealed class BulkChangeDetector : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    private readonly GuardEventBus _eventBus;
    /// <summary>
    /// The tracker is created here and never shared with another detector, so the bulk thresholds
    /// it evaluates count only events seen by this detector.
    /// </summary>
    private readonly PidActivityTracker _tracker;   // own private tracker
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _lock = new();
    private Timer? _evaluateTimer;
    private volatile bool _disposed;
    private IPidResolver? _pidResolver;

    public PidActivityTracker Tracker => _tracker;

    public BulkChangeDetector(
        GuardEventBus eventBus,
        IPidResolver? pidResolver = null,
        Func<bool>? maintenanceProbe = null)
    {
        _eventBus    = eventBus;
        _tracker     = new PidActivityTracker(eventBus, maintenanceProbe); // never shared
        _pidResolver = pidResolver;
    }

    /// <summary>
    /// Segment names are matched exactly and case-insensitively against each path segment, so "bin"
    /// skips "C:\x\bin\y" but not "binary".
    /// </summary>
    private static readonly HashSet<string> IgnoredSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "build", "dist", "__pycache__",
        "bin", "obj", ".vs", ".vscode", "AppData", ".cache",
        "Temp", "$Recycle.Bin"
    };

    /// <summary>
    /// These formats are already compressed, so they read as high-entropy even when they are not
    /// encrypted.
    /// </summary>
    private static readonly HashSet<string> HighEntropyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".gz", ".bz2", ".xz",
        ".exe", ".dll", ".sys", ".msi",
        ".jpg", ".jpeg", ".png", ".gif", ".mp4", ".mp3", ".avi", ".mkv"
    };

    // Extensions representing documents that ransomware typically destroys:
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".xlsx", ".pptx", ".pdf",
        ".doc", ".xls", ".ppt", ".odt", ".ods", ".odp",
        ".rtf", ".csv", ".txt"
    };

    public void SetPidResolver(IPidResolver r) => _pidResolver = r;

    internal int ResolveWriterPidForTest(string path)
        => ResolveWriter(path).Pid;

    // Resolves the PID + process info for a file path.
    // If a resolver is wired, uses its attribution table.
    // Otherwise falls back to PID=0 anonymous attribution.
    private static readonly TimeSpan ResolveWindow = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Without a resolver, or when it has no match within ResolveWindow, the event is attributed to
    /// PID 0 with an unknown name and signature.
    /// </summary>
    private (int Pid, string? ProcessName, bool? IsSigned) ResolveWriter(string path)
    {
        if (_pidResolver is not null &&
            _pidResolver.TryResolveWriter(path, ResolveWindow,
                out var pid, out var pname, out var signed))
            return (pid, pname, signed);

        // Fallback: attribute to unknown process
        return (0, null, null);
    }

    public void Start(List<string> monitoredFolderNames, bool monitorNetworkDrives)
    {
        var userProfiles = CanaryNameGenerator.EnumerateUserProfiles();

        foreach (var profile in userProfiles)
        {
            foreach (var folderName in monitoredFolderNames)
            {
                var path = Path.Combine(profile, folderName);
                if (Directory.Exists(path))
                    AddWatcher(path);
            }
        }

        if (monitorNetworkDrives)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Network && drive.IsReady)
                    AddWatcherLevel1Only(drive.RootDirectory.FullName);
            }
        }

        // The tracker is evaluated once per second, starting one second after Start, and the
        // callback returns without evaluating once the detector is disposed.
        _evaluateTimer = new Timer(_ =>
        {
            if (_disposed) return;
            _tracker.Evaluate();
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        Log.Agent($"BulkChangeDetector: started with {_watchers.Count} watchers across {userProfiles.Count} profiles");
    }

    public void AddWatcher(string directory)
    {
        if (!Directory.Exists(directory)) return;

        // Always watch the directory itself (level 1).
        AddWatcherLevel1Only(directory);

        // Enumerate immediate subdirectories with a cap. We do NOT use
        // IncludeSubdirectories=true because that makes the watcher cover the
        // entire subtree. Instead we watch only level-1 subdirectories that
        // pass the ignored-segments and reparse-point guards, capped at 20 per
        // parent directory to keep the watcher count predictable.
        try
        {
            foreach (var subDir in WatchableSubdirectories(directory))
                AddWatcherLevel1Only(subDir);
        }
        catch (Exception ex)
        {
            Log.Warning($"BulkChangeDetector: failed to enumerate subdirs of {directory}: {ex.Message}");
        }
    }

    // Internal for testing: capped, filtered subdirectory enumeration.
    internal static List<string> WatchableSubdirectories(string directory)
    {
        // Take(20) applies after filtering, so ignored and reparse-point folders do not use up the
        // cap.
        return Directory.GetDirectories(directory)
            .Where(d => !IsIgnoredPath(d) && !IsReparsePoint(d))
            .Take(20)   // hard cap — prevents watcher explosion on huge trees
            .ToList();
    }

    public void RemoveWatcher(string directory)
    {
        lock (_lock)
        {
            // The match is a plain prefix, so removing "C:\Docs" also removes watchers on
            // "C:\Docs2".
            foreach (var watcher in _watchers.Where(w => w.Path.StartsWith(directory, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Raising is turned off before Dispose so no further callbacks run, and a failure
                // on one watcher does not stop the rest from being removed.
                try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
                _watchers.Remove(watcher);
            }
        }
    }

    private void AddWatcherLevel1Only(string directory)
    {
        if (_disposed) return;

        try
        {
            // A 64 KB buffer reduces overflow during bursts; on overflow the Error handler only
            // logs, and the events lost in that overflow are not counted.
            var watcher = new FileSystemWatcher(directory)
            {
                InternalBufferSize      = 65536,
                NotifyFilter            = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories   = false,
                EnableRaisingEvents     = true
            };

            // Changed is always recorded as a Modify; Deleted is not subscribed, so deletions are
            // never counted.
            watcher.Changed += (s, e) => OnFileEvent(e, FileActivityType.Modify);
            watcher.Created += (s, e) => OnFileCreated(e);
            watcher.Renamed += (s, e) => OnFileRenamed(e);
            watcher.Error   += (s, e) => Log.Error($"BulkChangeDetector: FSW error in {directory}: {e.GetException().Message}");

            // The add is locked because Created callbacks on other threads can add watchers for
            // new directories while Stop or RemoveWatcher walks the list.
            lock (_lock) _watchers.Add(watcher);
        }
        catch (Exception ex)
        {
            Log.Warning($"BulkChangeDetector: FSW creation skipped for {directory}: {ex.Message}");
        }
    }

    private void OnFileEvent(FileSystemEventArgs e, FileActivityType type)
    {
        if (_disposed) return;
        if (IsIgnoredPath(e.FullPath)) return;

        var (pid, pname, signed) = ResolveWriter(e.FullPath);
        var processName = pname != null ? Path.GetFileName(pname) : null;
        _tracker.RecordEvent(pid, processName, pname, signed, e.FullPath, type);

        if (type == FileActivityType.Modify)
            MeasureEntropy(pid, processName, pname, signed, e.FullPath);
    }

    private void OnFileCreated(FileSystemEventArgs e)
    {
        if (_disposed) return;
        if (IsIgnoredPath(e.FullPath)) return;

        var (pid, pname, signed) = ResolveWriter(e.FullPath);
        var procName = pname != null ? Path.GetFileName(pname) : null;
        _tracker.RecordEvent(pid, procName, pname, signed, e.FullPath, FileActivityType.Create);

        // Measure entropy for newly created files
        MeasureEntropy(pid, procName, pname, signed, e.FullPath);

        // Ransom-note heuristic: a matching created file is published immediately
        // as its own explicit event with the detector's score — this does NOT
        // route through the bulk tracker.
        var noteScore = RansomNoteDetector.Analyze(e.FullPath);
        // A ransom note raises its own event immediately, even when the bulk thresholds are never
        // reached.
        if (noteScore > 0)
        {
            Log.Agent($"BulkChangeDetector: ransom note matched path={e.FullPath} pid={pid} score={noteScore}");
            _eventBus.Publish(new GuardEvent
            {
                Source       = "bulk",
                EventType    = "ransom_note",
                Pid          = pid > 0 ? pid : null,
                ProcessName  = procName,
                ProcessPath  = pname,
                IsSigned     = signed,
                AffectedFile = e.FullPath,
                BaseScore    = noteScore,
            });
        }

        // Newly-appearing directories under a watched root are watched at
        // level 1 so renames/creates inside them are also observed.
        if (Directory.Exists(e.FullPath) &&
            !IsIgnoredPath(e.FullPath) &&
            !IsReparsePoint(e.FullPath))
        {
            AddWatcherLevel1Only(e.FullPath);
        }
    }

    private void OnFileRenamed(RenamedEventArgs e)
    {
        if (_disposed) return;
        if (e.OldFullPath is null || e.FullPath is null) return;
        if (IsIgnoredPath(e.FullPath)) return;

        // The writer is looked up by the new path, since that is the path the renaming process
        // leaves behind.
        var (pid, pname, signed) = ResolveWriter(e.FullPath);
        var procName = pname != null ? Path.GetFileName(pname) : null;

        var oldExt = Path.GetExtension(e.OldFullPath);
        var newExt = Path.GetExtension(e.FullPath);

        // Only track if extension changed — legitimate renames of content don't change extension
        if (!oldExt.Equals(newExt, StringComparison.OrdinalIgnoreCase))
            _tracker.RecordEvent(pid, procName, pname, signed, e.FullPath, FileActivityType.Rename, newExt);
    }

    internal static bool IsIgnoredPath(string path)
    {
        // The path is split only on the platform separator, so a path written with '/' is not
        // split.
        var segments = path.Split(Path.DirectorySeparatorChar);
        return segments.Any(s => IgnoredSegments.Contains(s));
    }

    internal static bool IsReparsePoint(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        catch { return false; }
    }

    private static bool IsDocumentExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return DocumentExtensions.Contains(ext);
    }

    private static bool IsHighEntropyExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return HighEntropyExtensions.Contains(ext);
    }

    private void MeasureEntropy(int pid, string? procName, string? procPath, bool? signed, string path)
    {
        MeasureEntropyInto(_tracker, pid, procName, procPath, signed, path);
    }

    internal static void MeasureEntropyInto(PidActivityTracker tracker, int pid, string? procName, string? procPath, bool? signed, string path)
    {
        // Skip high-entropy extensions — they are legitimately compressed
        if (IsHighEntropyExtension(path)) return;

        // 4KB sample keeps entropy measurement cheap on the watcher callback path.
        var entropy = ShannonEntropy.CalculateFromFile(path, sampleSize: 4096);

        // The threshold is in bits per byte, with 8 as the maximum, so only content close to
        // random passes; at exactly 7.5 nothing is recorded.
        if (entropy <= 7.5) return;

        // Is this a document file?
        var eventType = IsDocumentExtension(path) ? FileActivityType.HighEntropyDocument : FileActivityType.HighEntropy;

        tracker.RecordEvent(pid, procName, procPath, signed, path, eventType);
    }

    public void Stop()
    {
        // The timer is disposed first so no Evaluate can run against a tracker that is being
        // cleared.
        _evaluateTimer?.Dispose();
        _evaluateTimer = null;

        List<FileSystemWatcher> snapshot;
        lock (_lock)
        {
            snapshot = new List<FileSystemWatcher>(_watchers);
            _watchers.Clear();
        }

        // Dispose outside the lock — snapshot first, then dispose on the local list.
        foreach (var watcher in snapshot)
        {
            try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
        }

        _tracker.Clear();
        Log.Agent("BulkChangeDetector: stopped");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _evaluateTimer?.Dispose();
        _evaluateTimer = null;
        // The flag is set before Stop so that callbacks still queued return early, not record into
        // a cleared tracker.
        _disposed = true;
        Stop();
    }
}
