using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlriVio.Agent.Common.Guards;

public sealed class CanaryManager : IDisposable
{
    private readonly List<CanaryFile> _canaries = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly object _lock = new();
    private readonly object _cleanupLock = new();
    private static readonly Logger Log = Logger.Instance;
    private readonly string _agentId;
    private readonly byte[] _hmacKey;
    private readonly string _adsStreamName;

    // Point lookup set of the canaries' file names, swapped wholesale (new set, one reference
    // assignment) whenever _canaries changes — always under _lock. The FSW hot path reads this
    // volatile reference instead of taking _lock.
    private volatile HashSet<string> _canaryNames = new(StringComparer.OrdinalIgnoreCase);

    private System.Threading.Timer? _quickCheckTimer;
    private System.Threading.Timer? _fullCheckTimer;
    private Timer? _cleanupTimer;
    private volatile bool _disposed;

    // silent-redeploy guard: while on, integrity checks and rescans stay out of the way
    private int _redeploying;

    // FSW attribute-strip de-dup: a strip is reported once per path. Entries are cleared
    // when the canary is redeployed.
    private readonly HashSet<string> _attributeStrippedPaths = new(StringComparer.OrdinalIgnoreCase);

    private const string LegacyAdsStream = ":telsatia_guard";

    // Scheme-1 (legacy) canary names.
    private static readonly Regex LegacyCanaryNameRegex = new(
        @"^(_AUDIT_|_BUDGET_|!INVOICE_|_REPORT_|_CONTRACT_)Q[1-4]_20\d\d_[0-9A-F]{8}\.(xlsx|docx|pdf)$",
        RegexOptions.Compiled);

    public Action<GuardEvent>? OnCanaryEvent { get; set; }

    // Set by the engine to the shared ETW file-IO monitor. When set, canary events are
    // attributed to the writer process; when null, events are emitted without a PID.
    public EtwFileIoMonitor? EtwMonitor { get; set; }

    // Corroboration probe, set by the engine; null = no probe. Read when the grace buffer
    // decides on a queued canary removal.
    public Func<bool>? CorroborationProbe { get; set; }

    // Grace buffer for non-corroborated canary removals (see HandleCanaryRemoval + CanaryGraceBuffer).
    private CanaryGraceBuffer? _grace;

    public int CanaryCount
    {
        get
        {
            lock (_lock)
            {
                return _canaries.Count;
            }
        }
    }

    public DateTime LastIntegrityCheck
    {
        // Ticks are kept in a long accessed through Interlocked, so reads are never torn on 32-bit
        // processes.
        get => new DateTime(Interlocked.Read(ref _lastIntegrityCheckTicks), DateTimeKind.Utc);
        private set => Interlocked.Exchange(ref _lastIntegrityCheckTicks, value.Ticks);
    }

    private long _lastIntegrityCheckTicks;

    public CanaryManager(string agentId)
    {
        _agentId = agentId;
        _hmacKey = CanaryKeyStore.GetOrCreate(agentId);
        _adsStreamName = CanaryNameGenerator.DeriveAdsStreamName(_hmacKey);
    }

    public static bool IsLegacyCanaryName(string fileName) => LegacyCanaryNameRegex.IsMatch(fileName);

    // One-shot launch upgrade: remove scheme-1 legacy canaries (legacy name shape or legacy
    // ADS stream) from every fixed drive root and the usual user folders.
    // Called once, before StartWatching.
    public void MigrateLegacy()
    {
        var users = CanaryNameGenerator.EnumerateUserProfiles();
        var purgeTargets = new List<string>();
        // Only fixed drives that are ready are scanned; removable and network drives are never
        // touched.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            purgeTargets.Add(d.RootDirectory.FullName);
        foreach (var user in users)
        {
            foreach (var docsPath in new[] { "Documents", "Desktop", "Downloads", @"Documents\Projects", @"Desktop\Work" })
                purgeTargets.Add(Path.Combine(user, docsPath));
        }

        int deleted = 0;
        foreach (var dir in purgeTargets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir)) continue;
            IEnumerable<string> filePaths;
            try { filePaths = Directory.EnumerateFiles(dir); } catch { continue; }
            foreach (var filePath in filePaths)
            {
                // A file is purged if it has the legacy name shape or carries the legacy stream.
                // File.Exists on path plus stream name tests whether the alternate data stream is
                // present.
                if (!IsLegacyCanaryName(Path.GetFileName(filePath)) && !File.Exists(filePath + LegacyAdsStream))
                    continue;
                try
                {
                    // ReadOnly is cleared first so that File.Delete does not fail on a planted
                    // canary.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    deleted++;
                }
                catch (Exception ex) { Log.Error($"CanaryManager: legacy migrate failed {filePath}: {ex.Message}"); }
            }
        }
        if (deleted > 0)
            Log.Agent($"CanaryManager: migrated away {deleted} legacy canaries");
    }

    // ── Deployment ──

    public void Deploy()
    {
        var profiles = CanaryNameGenerator.EnumerateUserProfiles();
        var allDrives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName).ToList();

        var targets = CanaryNameGenerator.BuildTargets(_agentId, profiles, allDrives, null, null, null);

        // The logged count excludes folder anchors, which create directories and not canary files.
        Log.Agent($"CanaryManager: deploying {targets.Count(t => !t.IsFolderAnchor)} canaries across {profiles.Count} profiles");

        foreach (var target in targets)
        {
            try
            {
                if (target.IsFolderAnchor)
                {
                    Directory.CreateDirectory(target.Path);
                    continue;
                }
                DeployCanary(target.Path, target.Extension, target.Kind);
            }
            catch (Exception ex)
            {
                Log.Error($"CanaryManager: failed to deploy {target.Path}: {ex.Message}");
            }
        }

        // This counts every tracked canary, including ones adopted from earlier runs.
        Log.Agent($"CanaryManager: deployed {_canaries.Count} canary files");
    }

    private void DeployCanary(string path, string extension, CanaryKind kind)
    {
        var dir = Path.GetDirectoryName(path);
        if (dir != null && !Directory.Exists(dir))
            return;

        if (File.Exists(path))
        {
            // Already exists: adopt it only if the content still matches the ADS HMAC.
            if (VerifyHmac(path))
            {
                var fi = new FileInfo(path);
                lock (_lock)
                {
                    _canaries.Add(new CanaryFile
                    {
                        Path = path,
                        Hash = ComputeHash(path),
                        Size = fi.Length,
                        LastWriteUtc = fi.LastWriteTimeUtc,
                        SchemeVersion = 2,
                        Kind = kind == CanaryKind.Decoy ? "decoy" : "scatter"
                    });
                    RebuildNameIndexLocked();
                }
                return;
            }

            // File exists but HMAC is missing or stale — replace it with a fresh canary.
            try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            // If the delete fails, the exception propagates to the caller, which logs it and moves
            // on to the next target.
            File.Delete(path);
        }

        var content = CanaryTemplates.GetTemplate(extension, _agentId);
        File.WriteAllBytes(path, content);

        // Timestamps fall in the year derived from the agentId.
        WriteHmacAds(path, content);
        var plausibleYear = CanaryNameGenerator.DeriveYearQuarter(_agentId).Item1;
        // These DateTime values have Unspecified kind, so File.SetCreationTime treats them as
        // local time.
        File.SetCreationTime(path, new DateTime(plausibleYear, 3, 15, 10, 30, 0));
        File.SetLastWriteTime(path, new DateTime(plausibleYear, 9, 30, 14, 0, 0));
        // ReadOnly is set last, after the stream is written, so the stream write is not blocked.
        File.SetAttributes(path, FileAttributes.ReadOnly);

        var info = new FileInfo(path);
        lock (_lock)
        {
            _canaries.Add(new CanaryFile
            {
                Path = path,
                Hash = ComputeHash(content),
                Size = info.Length,
                LastWriteUtc = info.LastWriteTimeUtc,
                SchemeVersion = 2,
                Kind = kind == CanaryKind.Decoy ? "decoy" : "scatter"
            });
            RebuildNameIndexLocked();
        }
    }

    // Recompute the point lookup set from _canaries. Caller MUST hold _lock (every _canaries
    // mutation path does); the new set is published by a single reference assignment, so the
    // FSW fast path reads a consistent snapshot without ever taking _lock.
    private void RebuildNameIndexLocked()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _canaries) names.Add(Path.GetFileName(c.Path));
        _canaryNames = names;
    }

    // ADS: the stream name is per-machine, derived from the agent's own key, and the payload
    // binds the stream to the exact content bytes written (HMAC-SHA256 over the content).
    // Any change to the content without a matching re-stamp fails VerifyHmac.
    private void WriteHmacAds(string filePath, byte[] content)
    {
        var hmac = HMACSHA256.HashData(_hmacKey, content);
        var payload = JsonSerializer.Serialize(new
        {
            schemeVersion = 2,
            hmac = Convert.ToHexString(hmac).ToLowerInvariant(),
            deployedUtc = DateTime.UtcNow.ToString("o"),
        });
        File.WriteAllText(filePath + _adsStreamName, payload);
    }

    private bool VerifyHmac(string filePath)
    {
        try
        {
            var adsPath = filePath + _adsStreamName;
            if (!File.Exists(adsPath))
                return false;

            var payload = File.ReadAllText(adsPath);
            var data = JsonSerializer.Deserialize<JsonElement>(payload);
            // GetProperty throws when "hmac" is absent; the catch below turns that into false.
            var storedHash = data.GetProperty("hmac").GetString();
            if (storedHash == null) return false;

            var content = File.ReadAllBytes(filePath);
            var computed = Convert.ToHexString(
                HMACSHA256.HashData(_hmacKey, content)
            ).ToLowerInvariant();

            // Both sides are lowercase hex, so an ordinal comparison is exact.
            return storedHash == computed;
        }
        catch
        {
            return false;
        }
    }

    // ── Integrity monitoring ──

    private static string ComputeHash(string filePath)
    {
        var content = File.ReadAllBytes(filePath);
        return ComputeHash(content);
    }

    private static string ComputeHash(byte[] content)
    {
        var hashBytes = SHA256.HashData(content);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    // ── FileSystemWatcher ──

    public void StartWatching()
    {
        List<CanaryFile> canaries;
        lock (_lock)
        {
            canaries = new List<CanaryFile>(_canaries);
        }

        var uniqueDirs = canaries.Select(c => Path.GetDirectoryName(c.Path)!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var dir in uniqueDirs)
            AddWatcherForDir(dir);

        // Extend the ETW monitor's scope to the canary dirs so writes to them can be attributed.
        try { EtwMonitor?.AddScopeRoots(uniqueDirs); } catch { }

        // 15s grace buffer for non-corroborated canary removals. See CanaryGraceBuffer.
        _grace = new CanaryGraceBuffer(15, (path, corroborated) =>
            EmitAttributed("file_deleted", path, corroborated ? 4 : 2));

        // The quick check runs every 30 s and the full check every 300 s, each first firing after
        // one full interval.
        _quickCheckTimer = new System.Threading.Timer(_ => QuickIntegrityCheck(), null,
            TimeSpan.FromSeconds(Constants.GuardCanaryQuickCheckSec), TimeSpan.FromSeconds(Constants.GuardCanaryQuickCheckSec));
        _fullCheckTimer = new System.Threading.Timer(_ => FullIntegrityCheck(), null,
            TimeSpan.FromSeconds(Constants.GuardCanaryFullCheckSec), TimeSpan.FromSeconds(Constants.GuardCanaryFullCheckSec));

        Log.Agent($"CanaryManager: watching {_watchers.Count} directories, {canaries.Count} canaries");
    }

    private void AddWatcherForDir(string dir)
    {
        FileSystemWatcher? w;
        try
        {
            // FileName|Attributes|LastWrite|Security cover create/delete/rename/write/attrib/acl.
            w = new FileSystemWatcher(dir)
            {
                InternalBufferSize = 65536,
                // IncludeSubdirectories intentionally left false: canaries live flat in the directory.
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes
                             | NotifyFilters.LastWrite | NotifyFilters.Security
            };
            // This filters against the volatile name set without taking _lock, matching
            // case-insensitively. The set holds file names only, so a same-named file in another
            // watched directory passes here and is then dropped by FindCanary.
            w.Changed += (_, e) => { if (e.Name != null && _canaryNames.Contains(e.Name)) OnFswEvent(e, "Changed"); };
            w.Deleted += (_, e) => { if (e.Name != null && _canaryNames.Contains(e.Name)) OnFswEvent(e, "Deleted"); };
            // Renames match on the old name, because the new name is not in the canary set.
            w.Renamed += (_, e) => { if (e.OldName != null && _canaryNames.Contains(e.OldName)) OnFswRenamed(e); };
            w.Error += (_, e) => {
                Log.Error($"CanaryManager: FSW buffer overflow in {dir}: {e.GetException().Message}");
                // An overflow means individual events were lost, so a full pass over the tracked
                // list picks up canaries that went missing or changed meanwhile.
                QuickIntegrityCheck();
            };
        }
        catch (Exception ex) { Log.Error($"CanaryManager: FSW failed for {dir}: {ex.Message}"); return; }
        lock (_lock)
        {
            // Watchers are de-duplicated by path under the lock, because StartWatching and
            // RescanCoverage can both add the same directory. A watcher that loses here is
            // disposed before it is enabled.
            if (_watchers.Any(existing => existing.Path.Equals(dir, StringComparison.OrdinalIgnoreCase))) { w.Dispose(); return; }
            _watchers.Add(w);
        }
        // Events are enabled only after the watcher is registered, so a duplicate watcher never
        // raises events.
        w.EnableRaisingEvents = true;
    }

    // Self-healing deployment coverage: create target folders, deploy canaries for targets
    // that aren't tracked yet, and watch each new parent once. Runs from FullIntegrityCheck.
    // Tracked canaries are left to the verify cycle.
    private void RescanCoverage()
    {
        // Rescans are skipped while a redeploy holds the flag, so the two never deploy the same
        // targets at once.
        if (Volatile.Read(ref _redeploying) != 0) return; // silent redeploy in progress
        var profiles = CanaryNameGenerator.EnumerateUserProfiles();
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName).ToList();
        var targets = CanaryNameGenerator.BuildTargets(_agentId, profiles, drives, null, null, null);

        HashSet<string> canaryPaths;
        lock (_lock) { canaryPaths = _canaries.Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase); }

        var newParents = new List<string>();
        foreach (var target in targets)
        {
            if (target.IsFolderAnchor) { try { Directory.CreateDirectory(target.Path); } catch { } continue; }
            // Tracked paths are never redeployed from here, even if broken; a missing tracked file
            // is left to the quick check.
            if (canaryPaths.Contains(target.Path)) continue; // tracked: verify cycle handles it
            try
            {
                var parent = Path.GetDirectoryName(target.Path);
                // Missing parents are skipped rather than created; only folder anchors create
                // directories.
                if (parent != null && !Directory.Exists(parent))
                    continue;
                DeployCanary(target.Path, target.Extension, target.Kind);
                // A parent is recorded only after its deploy succeeds, so a failed deploy adds no
                // watcher.
                if (parent != null) newParents.Add(parent);
            }
            catch (Exception ex) { Log.Error($"CanaryManager: rescan deploy failed {target.Path}: {ex.Message}"); }
        }
        foreach (var parent in newParents.Distinct(StringComparer.OrdinalIgnoreCase))
            AddWatcherForDir(parent);
    }

    // ── Event handlers ──

    private void OnFswEvent(FileSystemEventArgs e, string changeType)
    {
        if (_disposed) return;
        var canary = FindCanary(e.FullPath);
        if (canary == null) return;

        Log.Agent($"CanaryManager: {changeType} detected on {e.FullPath}");
        // A deletion is reported first and then healed at the same path. The recreated file does
        // not raise Deleted, so the handler does not loop.
        if (changeType == "Deleted")
        {
            HandleCanaryRemoval(e.FullPath, "file_deleted", 4);
            RedeploySingle(canary);
            return;
        }

        // Report the attribute transition only when the file is currently writable.
        // De-dup per path: a strip is reported once.
        try
        {
            if ((File.GetAttributes(e.FullPath) & FileAttributes.ReadOnly) == 0)
            {
                lock (_lock)
                {
                    // HashSet.Add returns false for a path already reported, so repeat strips on
                    // the same path stay silent until RedeploySingle removes the entry.
                    if (_attributeStrippedPaths.Add(e.FullPath))
                        EmitAttributed("attribute_changed", e.FullPath, 2);
                }
            }
        }
        catch { }

        // Content that no longer matches the ADS HMAC is a modification.
        if (!VerifyHmac(e.FullPath))
        {
            EmitAttributed("file_modified", e.FullPath, 5);
            double entropy = ShannonEntropy.CalculateFromFile(e.FullPath, 4096);
            // The threshold is 7.5 bits per byte, with 4096 passed as the sample size. It is
            // reported only in addition to file_modified.
            if (entropy > 7.5) EmitAttributed("high_entropy", e.FullPath, 3, new() { ["entropy"] = entropy.ToString("F2") });
        }
    }

    private void OnFswRenamed(RenamedEventArgs e)
    {
        if (_disposed) return;
        Log.Agent($"CanaryManager: canary renamed from {e.OldFullPath} to {e.FullPath}");
        EmitAttributed("file_renamed", e.OldFullPath, 3, new() { ["newName"] = e.FullPath });
    }

    // File-centric attribution for canary events: prefer the writer PID/process from the
    // engine-shared ETW stream (last 10 s). No monitor or no recent writer -> falls back to
    // the PID-less EmitEvent.
    private void EmitAttributed(string eventType, string filePath, int baseScore, Dictionary<string, string>? metadata = null)
    {
        if (_disposed) return;
        var w = EtwMonitor?.TryGetRecentWriter(filePath, TimeSpan.FromSeconds(10));
        if (w.HasValue)
        {
            var procName = w.Value.ProcPath != null ? Path.GetFileName(w.Value.ProcPath) : null;
            EmitEventWithPid(eventType, filePath, baseScore, w.Value.Pid, procName, w.Value.Signed, metadata);
            return;
        }
        EmitEvent(eventType, filePath, baseScore, metadata);
    }

    private void QuickIntegrityCheck()
    {
        if (_disposed) return;
        // The list is copied under the lock so file I/O and event callbacks run without holding
        // _lock.
        List<CanaryFile> snapshot;
        lock (_lock) { snapshot = new List<CanaryFile>(_canaries); }
        foreach (var c in snapshot)
        {
            try
            {
                if (!File.Exists(c.Path))
                {
                    Log.Agent($"CanaryManager: canary missing (quick check): {c.Path}");
                    HandleCanaryRemoval(c.Path, "file_deleted", 4);
                    RedeploySingle(c);
                    continue;
                }
                if (!VerifyHmac(c.Path))
                {
                    Log.Agent($"CanaryManager: canary modified (quick check): {c.Path}");
                    EmitAttributed("file_modified", c.Path, 5);
                }
            }
            catch { }
        }
        // Flush matured non-corroborated canary removals.
        _grace?.FlushDue(false);
        // This is updated even when individual canaries threw, since each failure is swallowed per
        // file.
        LastIntegrityCheck = DateTime.UtcNow;
    }

    private void FullIntegrityCheck()
    {
        if (_disposed) return;
        if (Volatile.Read(ref _redeploying) != 0) return; // silent redeploy in progress
        List<CanaryFile> snapshot;
        lock (_lock) { snapshot = new List<CanaryFile>(_canaries); }

        int missingCount = 0;
        foreach (var c in snapshot)
        {
            try
            {
                if (!File.Exists(c.Path) || !VerifyHmac(c.Path))
                    missingCount++;
            }
            catch { missingCount++; }
        }

        // The silent path runs only when every tracked canary fails and more than two are tracked.
        // For example, 3 of 3 failing redeploys with no alert, while 2 of 2 or 3 of 4 fall through
        // to the rescan and are left to the per-canary handlers to report.
        if (missingCount > 0 && missingCount == snapshot.Count && snapshot.Count > 2)
        {
            // Silent redeploy: snapshot restore or full wipe — no alert.
            if (Interlocked.CompareExchange(ref _redeploying, 1, 0) != 0) return; // already redeploying
            try
            {
                Log.Agent("CanaryManager: all canaries stale — likely snapshot restore, redeploying silently");
                // Clearing the strip de-dup set along with the list lets each fresh canary report
                // its first strip again. The name index is republished empty so FSW events raised
                // during Deploy do not match old entries.
                lock (_lock) { _canaries.Clear(); _attributeStrippedPaths.Clear(); RebuildNameIndexLocked(); }
                Deploy();
            }
            finally { Volatile.Write(ref _redeploying, 0); }
            return;
        }

        // Otherwise extend coverage to targets that aren't tracked yet.
        try { RescanCoverage(); }
        catch (Exception ex) { Log.Error($"CanaryManager: rescan error: {ex.Message}"); }

        LastIntegrityCheck = DateTime.UtcNow;
    }

    // Self-heal ONE lost canary in place, silently (no event). Recreates the same path with
    // the current content/ADS scheme.
    private void RedeploySingle(CanaryFile canary)
    {
        // This shares the flag with the full-check redeploy. A removal that arrives while another
        // redeploy runs is skipped here; the next quick check sees the file missing again and
        // retries.
        if (Interlocked.CompareExchange(ref _redeploying, 1, 0) != 0) return;
        try
        {
            var extension = Path.GetExtension(canary.Path);
            var kind = canary.Kind == "scatter" ? CanaryKind.Scatter : CanaryKind.Decoy;
            var parentDir = Path.GetDirectoryName(canary.Path);
            if (parentDir != null && !Directory.Exists(parentDir))
            {
                // Only re-create the missing folder for decoy canaries; a scatter canary whose
                // folder is gone is dropped from tracking silently.
                if (kind == CanaryKind.Decoy)
                    Directory.CreateDirectory(parentDir);
                else
                {
                    lock (_lock)
                    {
                        _canaries.RemoveAll(c => c.Path.Equals(canary.Path, StringComparison.OrdinalIgnoreCase));
                        _attributeStrippedPaths.Remove(canary.Path);
                        RebuildNameIndexLocked();
                    }
                    return;
                }
            }

            lock (_lock)
            {
                // The entry is removed first because DeployCanary always appends, so this keeps
                // one entry per path.
                _canaries.RemoveAll(c => c.Path.Equals(canary.Path, StringComparison.OrdinalIgnoreCase));
                _attributeStrippedPaths.Remove(canary.Path); // repaired by this deploy — future strip reports again
            }
            DeployCanary(canary.Path, extension, kind);
            Log.Agent($"CanaryManager: self-healed canary {canary.Path}");
        }
        catch (Exception ex)
        {
            Log.Error($"CanaryManager: self-heal failed for {canary.Path}: {ex.Message}");
        }
        finally { Volatile.Write(ref _redeploying, 0); }
    }

    // Canary removed (Deleted/Renamed-away). If a recent writer of that exact file is known,
    // classify it: a user-owned process yields a PID-less canary_user_touched, anything else
    // emits the event with its PID immediately. Otherwise route the removal through the
    // grace buffer.
    private void HandleCanaryRemoval(string filePath, string eventType, int baseScore)
    {
        // Borrow the engine's shared ETW stream to learn which process last wrote this exact canary file.
        var w = EtwMonitor?.TryGetRecentWriter(filePath, TimeSpan.FromSeconds(10));

        if (w.HasValue)
        {
            var procName = w.Value.ProcPath != null ? Path.GetFileName(w.Value.ProcPath) : null;
            // A positive fourth element of the writer record is passed to the classifier as
            // wasCreator.
            var wasCreator = w.Value.Item4 > 0;
            var cls = Guards.CanaryDiscriminator.Classify(procName, w.Value.ProcPath, w.Value.Signed, wasCreator, null);
            // Only the UserOwned class is reported without a PID and at score 0. Every other class
            // keeps the caller's event type and score.
            if (cls == CanaryVerdict.User)
            {
                // Keep this PID-less and never remap the original event type.
                EmitEvent("canary_user_touched", filePath, 0, new() { ["process"] = procName ?? "?" });
                return;
            }
            // Other classes: emit eventType with the writer's PID and process name.
            EmitEventWithPid(eventType, filePath, baseScore, w.Value.Pid, procName, w.Value.Signed);
            return;
        }

        // Not corroborated by a recent canary write — buffer the decision instead of deciding now.
        QueueGraceEvent(filePath, eventType, baseScore);
    }

    private void EmitEventWithPid(string eventType, string filePath, int baseScore, int pid, string? procName, bool? signed, Dictionary<string, string>? metadata = null)
    {
        if (_disposed) return;
        var ev = new GuardEvent
        {
            Source = "canary",
            EventType = eventType, AffectedFile = filePath, BaseScore = baseScore,
            Pid = pid, ProcessName = procName, IsSigned = signed, Metadata = metadata, Timestamp = DateTime.UtcNow
        };
        OnCanaryEvent?.Invoke(ev);
    }

    // Queue a non-corroborated removal for the grace window; without a buffer, emit directly.
    private void QueueGraceEvent(string filePath, string eventType, int baseScore)
    {
        // Before StartWatching creates the buffer, removals are emitted at once without a PID.
        if (_grace == null) { EmitEvent(eventType, filePath, baseScore); return; }
        _grace.Queue(filePath, HasRecentCorroboration);
    }

    // Live probe read at grace flush (engine-wired).
    private bool HasRecentCorroboration() => CorroborationProbe?.Invoke() ?? false;

    private void EmitEvent(string eventType, string filePath, int baseScore, Dictionary<string, string>? metadata = null)
    {
        var ev = new GuardEvent
        {
            Source = "canary",
            EventType = eventType,
            AffectedFile = filePath,
            BaseScore = baseScore,
            Metadata = metadata,
            Timestamp = DateTime.UtcNow
        };
        OnCanaryEvent?.Invoke(ev);
    }

    private CanaryFile? FindCanary(string path)
    {
        lock (_lock)
        {
            return _canaries.FirstOrDefault(c => c.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        }
    }

    // ── Cleanup ──

    public void ScheduleCleanup(int delayMinutes = 5)
    {
        lock (_cleanupLock)
        {
            // Rescheduling disposes the pending timer, so only the latest delay fires, and it
            // fires once.
            _cleanupTimer?.Dispose();
            _cleanupTimer = new Timer(_ => Cleanup(), null,
                TimeSpan.FromMinutes(delayMinutes), Timeout.InfiniteTimeSpan);
        }
        Log.Agent($"CanaryManager: cleanup scheduled in {delayMinutes} minutes");
    }

    public void CancelCleanup()
    {
        lock (_cleanupLock)
        {
            _cleanupTimer?.Dispose();
            _cleanupTimer = null;
        }
    }

    public void Cleanup()
    {
        List<CanaryFile> canaries;
        lock (_lock)
        {
            canaries = new List<CanaryFile>(_canaries);
            _canaries.Clear();
            // Canary set wiped under the lock: publish the emptied name set before any
            // file is deleted — an FSW event racing the deletes must not still match.
            RebuildNameIndexLocked();
        }

        foreach (var c in canaries)
        {
            try
            {
                // Files already gone are skipped silently and still count in the total logged
                // below.
                if (!File.Exists(c.Path)) continue;
                File.SetAttributes(c.Path, FileAttributes.Normal);
                File.Delete(c.Path);
            }
            catch (Exception ex)
            {
                Log.Error($"CanaryManager: cleanup failed for {c.Path}: {ex.Message}");
            }
        }
        Log.Agent($"CanaryManager: cleaned up {canaries.Count} canary files");
    }

    public void StopWatching()
    {
        DrainAndDispose(ref _quickCheckTimer);
        DrainAndDispose(ref _fullCheckTimer);

        List<FileSystemWatcher> watchers;
        lock (_lock)
        {
            watchers = new List<FileSystemWatcher>(_watchers);
            _watchers.Clear();
        }
        foreach (var w in watchers)
        {
            try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
        }
    }

    // Timer callbacks call back into this manager; wait (up to 5 s) for an already-started
    // callback to finish before returning, instead of disposing out from under it.
    private static void DrainAndDispose(ref System.Threading.Timer? timer)
    {
        var t = timer;
        // The field is cleared before disposing, so a second call finds null and returns.
        timer = null;
        if (t == null) return;
        try
        {
            using var drained = new ManualResetEvent(false);
            // Dispose(WaitHandle) returns true when the handle will be signalled once running
            // callbacks end; the wait is capped at 5 s so shutdown cannot hang.
            if (t.Dispose(drained))
                drained.WaitOne(TimeSpan.FromSeconds(5));
        }
        catch
        {
            try { t.Dispose(); } catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before stopping, so handlers already in flight return early and emit
        // nothing.
        _disposed = true;
        StopWatching();
        CancelCleanup();
    }
}
