/*
 * Detects tampering on the host by hashing a fixed system file and the agent's own binaries and
 * state files, and by snapshotting the HKLM and HKCU Run and RunOnce values, then comparing
 * against those baselines every five minutes. Start must run first: it builds all three baselines
 * and only then arms the timer. Each timer tick runs Check, which walks the files, then the
 * registry entries, then CheckSelfPaths. Each difference is published as a GuardEvent on the
 * injected bus, and after a hash change or registry diff the baseline is replaced, so that change
 * is reported once. Self paths keep their own due times, so binaries are rehashed every six hours
 * and state files every hour even though the timer fires every five minutes.
 */
using Microsoft.Win32;
using System.Security.Cryptography;

namespace AlriVio.Agent.Common.Guards;

public sealed class FileIntegrityMonitor : IDisposable
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>
    /// Fixed-path files hashed into _fileBaseline; a path absent at Start is never watched, because
    /// BuildFileBaseline skips it.
    /// </summary>
    private static readonly string[] MonitoredFiles = new[]
    {
        @"C:\Windows\System32\drivers\etc\hosts",
    };

    /// <summary>
    /// Subpaths read under both HKLM and HKCU; each baseline entry is prefixed with its hive, so
    /// the same value name in both hives stays distinct.
    /// </summary>
    private static readonly string[] MonitoredRunKeys = new[]
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
    };

    // Microsoft-signed autorun drift is suppressed (Edge EdgeUpdate
    // schedules \msedge_cleanup_ binaries under its own install dir, matching the Microsoft
    // Run key path). Markers are exact PATH SUBSTRINGS — NEVER match on "Microsoft\Edge"
    // alone: that substring also appears inside a malicious key name such as
    // "Microsoft\Edge\updater.exe" and would blind-suppress its persistence envelope.
    private static readonly string[] KnownGoodAutorunMarkers = new[]
    {
        @"\msedge_cleanup_",
        @"\Microsoft\EdgeWebView\Application\",
        @"\Microsoft\Edge\Application\",
    };

    /// <summary>
    /// Path to lowercase hex SHA-256 for each MonitoredFiles entry that existed when Start ran.
    /// </summary>
    private readonly Dictionary<string, string> _fileBaseline = new();
    /// <summary>
    /// Keyed by run-key subpath; each set holds "HIVE\key\name=value" strings from both hives, so
    /// changed value data shows up as a brand-new entry.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _registryBaseline = new();
    /// <summary>
    /// Hash, tier and next due time for agent-owned paths; AddSelfBaseline writes all three
    /// together, so every key here also has a tier and a due time.
    /// </summary>
    private readonly Dictionary<string, string> _selfBaseline = new();
    private readonly Dictionary<string, SelfTier> _selfTier = new();
    private readonly Dictionary<string, DateTime> _selfNextCheck = new();

    /// <summary>
    /// Binary paths use the longer interval and have their drift muted while the update marker file
    /// exists; State paths are reported whenever they drift.
    /// </summary>
    internal enum SelfTier { Binary, State }

    private const int AgentBinaryCheckSec = 21600; // 6h
    private const int AgentStateCheckSec = 3600;   // 1h

    // Test seam: exposes the UNMODIFIED compile-time allowlist so the
    // contract test can assert that the service-owned binaries are NOT in it
    // (they must only be monitored via _selfBaseline, not via BuildFileBaseline).
    internal static IReadOnlyList<string> MonitoredFilesForTest => MonitoredFiles;

    private readonly GuardEventBus _eventBus;
    private Timer? _timer;
    /// <summary>
    /// Set by Dispose and read by the timer callback on a thread-pool thread; volatile so Check
    /// sees the change without a lock.
    /// </summary>
    private volatile bool _disposed;
    // Update-pending marker path. Overridable via
    // SetUpdatePendingPathForTest so the contract test is registry-independent.
    private string _updatePendingPath = Path.Combine(Constants.StateDir, "update-pending.json");

    public FileIntegrityMonitor(GuardEventBus eventBus)
    {
        _eventBus = eventBus;
    }

    /// <summary>
    /// Baselines are built synchronously before the timer exists, so the first Check, 300 s later,
    /// compares against a finished snapshot.
    /// </summary>
    public void Start()
    {
        BuildFileBaseline();
        BuildRegistryBaseline();
        BuildSelfBaseline();
        // First tick after 300 s, then every 300 s; the callback ignores the state argument.
        _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(300), TimeSpan.FromSeconds(300));
        Log.Agent($"FileIntegrityMonitor: started, monitoring {_fileBaseline.Count} files + {_registryBaseline.Count} registry keys + {_selfBaseline.Count} agent paths");
    }

    private void BuildFileBaseline()
    {
        foreach (var path in MonitoredFiles)
        {
            try
            {
                // A missing file gets no baseline entry, so its later creation is never reported.
                if (!File.Exists(path)) continue;
                var hash = ComputeHash(path);
                _fileBaseline[path] = hash;
            }
            catch (Exception ex) { Log.Error($"FIM: cannot baseline {path}: {ex.Message}"); }
        }
    }

    private void BuildRegistryBaseline()
    {
        foreach (var key in MonitoredRunKeys)
        {
            try
            {
                var entries = new HashSet<string>();
                // Both hives are merged into one set per subpath; a key missing in a hive (null)
                // adds nothing instead of failing.
                using (var rk = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (rk != null)
                        foreach (var name in rk.GetValueNames())
                            entries.Add($"HKLM\\{key}\\{name}={rk.GetValue(name)}");
                }
                using (var rk = Registry.CurrentUser.OpenSubKey(key))
                {
                    if (rk != null)
                        foreach (var name in rk.GetValueNames())
                            entries.Add($"HKCU\\{key}\\{name}={rk.GetValue(name)}");
                }
                // Assigned only after both hives were read; if either read throws, this subpath
                // has no baseline and Check never examines it.
                _registryBaseline[key] = entries;
            }
            catch (Exception ex) { Log.Error($"FIM: cannot baseline registry {key}: {ex.Message}"); }
        }
    }

    private void BuildSelfBaseline()
    {
        BuildSelfBaseline(ResolveInstallDir(), Constants.StateDir);
    }

    // Test seam: deterministic, registry-independent.
    internal void BuildSelfBaseline(string? installDir, string stateDir)
    {
        // One timestamp for all paths, so every path of a tier gets the same first due time.
        var now = DateTime.UtcNow;
        // A null or empty install dir drops only the binary tier; state files under stateDir are
        // still baselined.
        if (!string.IsNullOrEmpty(installDir))
        {
            var binaries = new[]
            {
                Path.Combine(installDir, "service", "AlriVio.Agent.Service.exe"),
                Path.Combine(installDir, "service", "AlriVio.Agent.Common.dll"),
                Path.Combine(installDir, "service", "AlriVio.Agent.Protocol.dll"),
                Path.Combine(installDir, "service", "AlriVio.BackupEngine.exe"),
                Path.Combine(installDir, "AlriVio.Agent.exe"),
                Path.Combine(installDir, "AlriVio.Agent.Tray.dll"),
            };
            foreach (var p in binaries)
                AddSelfBaseline(p, SelfTier.Binary, now);
        }
        else Log.Error($"FIM: install dir not resolvable, agent-binary self-monitoring disabled");

        var stateFiles = new[]
        {
            Path.Combine(stateDir, "agent-identity.json.dpapi"),
            Path.Combine(stateDir, "control-plane-url.txt"),
        };
        foreach (var p in stateFiles)
            AddSelfBaseline(p, SelfTier.State, now);
    }

    private void AddSelfBaseline(string path, SelfTier tier, DateTime now)
    {
        try
        {
            // Absent paths are not added and so are never checked, even if the file appears later.
            if (!File.Exists(path)) return;
            _selfBaseline[path] = ComputeHash(path);
            _selfTier[path] = tier;
            // The first check comes one full interval after baselining: 6 h for binaries, 1 h for
            // state files.
            _selfNextCheck[path] = now + IntervalFor(tier);
        }
        catch (Exception ex) { Log.Error($"FIM: cannot baseline self path {path}: {ex.Message}"); }
    }

    // Test seam: lets the contract test assert the absence-integrity
    // semantics synchronously.
    internal void ForceSelfPathsDueForTest()
    {
        // One millisecond in the past makes now < due false on the next CheckSelfPaths call.
        var past = DateTime.UtcNow.AddMilliseconds(-1);
        foreach (var p in _selfBaseline.Keys.ToList())
            _selfNextCheck[p] = past;
    }

    /// <summary>
    /// Any tier other than Binary falls back to the one-hour state interval.
    /// </summary>
    private static TimeSpan IntervalFor(SelfTier tier) => tier switch
    {
        SelfTier.Binary => TimeSpan.FromSeconds(AgentBinaryCheckSec),
        _ => TimeSpan.FromSeconds(AgentStateCheckSec),
    };

    /// <summary>
    /// Tries, in order, the InstallDir registry value (only if that directory exists), a layout
    /// probe from the running executable's folder, then a fixed folder name under each Program
    /// Files root; null if none match.
    /// </summary>
    private static string? ResolveInstallDir()
    {
        try
        {
            using var rk = Registry.LocalMachine.OpenSubKey(@"Software\AlriVio");
            var v = rk?.GetValue("InstallDir") as string;
            if (!string.IsNullOrEmpty(v) && Directory.Exists(v)) return v;
        }
        catch { /* fall through to derivation */ }
        // File.Exists is injected as the probe, so the derivation itself takes only inputs.
        var derived = DeriveInstallRootFromExeDir(AppContext.BaseDirectory, File.Exists);
        if (derived != null) return derived;
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            try
            {
                var guess = Path.Combine(Environment.GetFolderPath(special), "AlriVio Agent");
                if (Directory.Exists(guess)) return guess;
            }
            catch { }
        }
        return null;
    }

    // Derive the agent INSTALL ROOT from the running exe location
    // (services run from <InstallDir>\service; tray from <InstallDir>).
    // Returns the parent of exeDir if it holds AlriVio.Agent.exe, else
    // exeDir itself if it does; null if neither exists.
    // Internal + inputs-only (exe dir in, file-exists probe injected) so
    // tests can pin the service-subdir and tray-root shapes
    // without registry/filesystem dependence.
    internal static string? DeriveInstallRootFromExeDir(string? exeDir, Func<string, bool> fileExists)
    {
        if (string.IsNullOrEmpty(exeDir)) return null;
        // Trailing separators are trimmed so Path.GetDirectoryName returns the real parent: for
        // C:\X\service\ the untrimmed form would give C:\X\service instead of C:\X.
        var bare = exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Deepest layout first: exeDir\service\AlriVio.Agent.exe is also a
        // valid input shape, and its parent dir must win over exeDir itself.
        foreach (var candidate in new[] { Path.GetDirectoryName(bare), bare })
        {
            if (string.IsNullOrEmpty(candidate)) continue; // root: no parent
            // Example: exeDir C:\X\service with the exe in C:\X probes C:\X first and returns it;
            // for exeDir C:\X, C:\ is probed first and misses, then C:\X matches.
            if (fileExists(Path.Combine(candidate, "AlriVio.Agent.exe")))
                return candidate;
        }
        return null;
    }

    private void Check()
    {
        // The timer can still fire once after Dispose; this flag turns that late callback into a
        // no-op.
        if (_disposed) return;

        // File integrity
        foreach (var (path, baselineHash) in _fileBaseline)
        {
            try
            {
                // A deletion scores 3 and leaves the baseline unchanged, so the event repeats on
                // every five-minute pass until the file returns; if it returns unchanged, nothing
                // further is emitted.
                if (!File.Exists(path))
                {
                    EmitEvent("fim_file_changed", path, 3, "file_deleted");
                    continue;
                }
                var currentHash = ComputeHash(path);
                // A hash change scores 2 and then becomes the new baseline, so each distinct
                // change emits one event.
                if (currentHash != baselineHash)
                {
                    Log.Agent($"FIM: file changed: {path}");
                    EmitEvent("fim_file_changed", path, 2, "hash_changed");
                    _fileBaseline[path] = currentHash;
                }
            }
            catch { }
        }

        // Registry autorun
        foreach (var (keyPath, baselineEntries) in _registryBaseline)
        {
            try
            {
                var current = new HashSet<string>();
                // Collects entries whose data contains none of the known-good markers; a new entry
                // missing from this set is logged as suppressed instead of emitted.
                var unvetted = new HashSet<string>();
                using (var rk = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (rk != null)
                        foreach (var name in rk.GetValueNames())
                        {
                            var value = rk.GetValue(name);
                            var entry = $"HKLM\\{keyPath}\\{name}={value}";
                            current.Add(entry);
                            if (!HasKnownGoodMarker(value)) unvetted.Add(entry);
                        }
                }
                using (var rk = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    if (rk != null)
                        foreach (var name in rk.GetValueNames())
                        {
                            var value = rk.GetValue(name);
                            var entry = $"HKCU\\{keyPath}\\{name}={value}";
                            current.Add(entry);
                            if (!HasKnownGoodMarker(value)) unvetted.Add(entry);
                        }
                }

                // Only additions are reported: a removed entry emits nothing, while changed data
                // appears as a new entry string.
                foreach (var entry in current)
                {
                    if (baselineEntries.Contains(entry)) continue;
                    // Markers are compared against the command (the value data) only,
                    // case-insensitively, never against the value name.
                    if (!unvetted.Contains(entry))
                    {
                        Log.Agent($"FIM: suppressed known-good autorun: {entry}");
                        continue;
                    }
                    Log.Agent($"FIM: new autorun entry: {entry}");
                    EmitEvent("fim_new_autorun", entry, 3, "new_autorun");
                }

                // The snapshot replaces the baseline whether entries were reported or suppressed,
                // so a new entry is reported once and not again while it stays.
                _registryBaseline[keyPath] = current;
            }
            catch { }
        }

        CheckSelfPaths();
    }

    internal void CheckSelfPaths()
    {
        var now = DateTime.UtcNow;
        // Read once per pass, so every binary examined in this pass sees the same update state.
        var updatePending = IsUpdateInProgress();

        foreach (var path in _selfBaseline.Keys.ToList())
        {
            // Paths not yet due are skipped; a five-minute tick therefore rehashes a path only
            // after its tier interval has passed.
            if (!_selfNextCheck.TryGetValue(path, out var due) || now < due) continue;
            var tier = _selfTier[path];
            var baselineHash = _selfBaseline[path];
            try
            {
                if (!File.Exists(path))
                {
                    // While the update marker exists, a missing binary is only logged; missing
                    // state files still emit.
                    if (tier == SelfTier.Binary && updatePending)
                        Log.Agent($"FIM: agent binary missing during update window, suppressed: {path}");
                    else
                    {
                        var (evt, score, detail) = MapSelfDrift(tier, path, deleted: true);
                        EmitEvent(evt, path, score, detail);
                    }
                    // Rescheduled after a deletion too; the baseline is kept, so a path that stays
                    // missing is reported again each interval.
                    _selfNextCheck[path] = now + IntervalFor(tier);
                    continue;
                }
                var currentHash = ComputeHash(path);
                // The baseline moves to the new hash even when the event was muted for an update,
                // so a binary replaced during that window becomes the reference afterwards.
                if (currentHash != baselineHash)
                {
                    if (tier == SelfTier.Binary && updatePending)
                        Log.Agent($"FIM: agent binary drift during update window, suppressed: {path}");
                    else
                    {
                        var (evt, score, detail) = MapSelfDrift(tier, path, deleted: false);
                        Log.Agent($"FIM: self drift: {path} ({tier})");
                        EmitEvent(evt, path, score, detail);
                    }
                    _selfBaseline[path] = currentHash; // rebaseline: still one event per change
                }
                _selfNextCheck[path] = now + IntervalFor(tier);
            }
            catch { _selfNextCheck[path] = now + IntervalFor(tier); }
        }
    }

    private static bool HasKnownGoodMarker(object? value)
    {
        // Interpolation turns a null value into an empty string and a multi-string value into its
        // array type name, so neither can match a marker.
        var command = $"{value}";
        return KnownGoodAutorunMarkers.Any(m => command.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Binary drift scores 5 and state drift 3; both use the same event type and differ only in
    /// score and detail text.
    /// </summary>
    private static (string evt, int score, string detail) MapSelfDrift(SelfTier tier, string path, bool deleted) => tier switch
    {
        SelfTier.Binary => ("fim_file_changed", 5, $"agent_binary_drift: {path} {(deleted ? "deleted" : "hash changed")}"),
        SelfTier.State => ("fim_file_changed", 3, $"agent_state_drift: {path} {(deleted ? "deleted" : "hash changed")}"),
        _ => ("fim_file_changed", 3, $"agent_drift: {path}"),
    };

    private bool IsUpdateInProgress()
    {
        // Any exception while probing counts as no update, so binary drift is reported rather than
        // muted.
        try { return File.Exists(_updatePendingPath); }
        catch { return false; }
    }

    internal void SetUpdatePendingPathForTest(string path) => _updatePendingPath = path;

    /// <summary>
    /// Every event carries Source "fim", the path or registry entry string as AffectedFile, and the
    /// reason under the "detail" metadata key.
    /// </summary>
    private void EmitEvent(string eventType, string target, int baseScore, string detail)
    {
        _eventBus.Publish(new GuardEvent
        {
            Source = "fim",
            EventType = eventType,
            AffectedFile = target,
            BaseScore = baseScore,
            Metadata = new Dictionary<string, string> { ["detail"] = detail },
        });
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file contents; opening a locked or denied file throws, and
    /// every caller catches that.
    /// </summary>
    private static string ComputeHash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the dictionary's live key view, which reflects later baseline changes.
    /// </summary>
    internal IReadOnlyCollection<string> WatchedSelfPaths => _selfBaseline.Keys;

    /// <summary>
    /// Only releases the timer; the baselines stay, and a later Start rebuilds them over the old
    /// entries.
    /// </summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Stop, so a callback that is already queued sees it and returns.
        _disposed = true;
        Stop();
    }
}
