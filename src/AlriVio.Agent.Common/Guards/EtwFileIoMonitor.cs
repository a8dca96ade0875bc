/*
 * Turns kernel ETW file and TCP events into per-process activity for the guard. Start opens a
 * named kernel session and a background thread pumps it; file events are mapped from NT device
 * paths to drive paths, clamped to profile-folder scope roots, tied to a cached executable, signer
 * trust and session, and passed to PidActivityTracker, with Modify events also queued for entropy
 * measurement. Accepted events enter a bounded ring that TryGetRecentWriter and the resolver
 * methods search, naming writers that have already exited. TCP sends are forwarded raw through
 * OnTcpSend. If the session cannot start, IsRunning stays false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using AlriVio.Agent.Common.Security;

namespace AlriVio.Agent.Common.Guards
{
    /// <summary>
    /// Guard Schicht 2: Kernel-ETW-FileIo — liefert den schreibenden PID unabhängig von Dateiberechtigungen.
    /// Schlägt der Session-Start fehl, läuft der Guard auf FSW + Canary weiter.
    /// </summary>
    public sealed class EtwFileIoMonitor : IDisposable, IPidResolver
    {
        /// <summary>
        /// Start disposes any active session with this name before creating its own, so a second
        /// monitor starting under the same name takes over the first one's session.
        /// </summary>
        private const string SessionName = "AlriVioGuardFileIo";

        // Mutable Scope: grow-only erweitert, Tausch unter _scopeLock.
        private readonly object _scopeLock = new();
        /// <summary>
        /// Readers take the array reference without a lock; AddScopeRoots builds a new array and
        /// swaps it in, so a reader sees either the whole old set or the whole new one.
        /// </summary>
        private volatile string[] _scopeRoots; // lower, '\'-terminated

        // Device-Map (NT-Device → Laufwerksbuchstabe); bei einem Miss wird neu enumeriert.
        // Volumes ohne Laufwerksbuchstabe werden verworfen und gezählt.
        private readonly object _deviceMapLock = new();
        /// <summary>
        /// Keys are NT device names and values drive strings such as C:; BuildDeviceMap creates the
        /// dictionary with a case-insensitive comparer.
        /// </summary>
        private volatile IReadOnlyDictionary<string, string> _deviceMap;
        /// <summary>
        /// Running total of events dropped because their device stayed unmapped even after a
        /// rebuild; read through Interlocked by the test accessor.
        /// </summary>
        private long _deviceUnresolvedMisses;
        /// <summary>
        /// Volumes already warned about, guarded by _missLogLock, so each volume is logged once for
        /// the life of the instance.
        /// </summary>
        private readonly HashSet<string> _warnedUnresolvedVolumes = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _missLogLock = new();

        // PID → (path, signerTrusted, session). Begrenzt gegen PID-Recycling.
        private const int PidCacheMax = 512;
        /// <summary>
        /// An entry is dropped when a process starts with its PID, so a recycled PID is resolved
        /// again.
        /// </summary>
        private readonly ConcurrentDictionary<int, (string? Path, bool? Signed, int Session)>
            _pidCache = new();

        // Recent-Writer-Ring: jüngste schreibende Prozesse pro normalisiertem Pfad.
        private const int RecentMax = 16384;
        /// <summary>
        /// Appended under _recentLock and trimmed from the head once more than RecentMax entries
        /// are held, so the oldest go first; readers enumerate without the lock, which
        /// ConcurrentQueue allows as a snapshot.
        /// </summary>
        private readonly ConcurrentQueue<(string Path, int Pid, string? ProcPath, bool? Signed, int Session, DateTime TsUtc)>
            _recent = new();
        private readonly object _recentLock = new();

        private readonly PidActivityTracker _tracker;
        private readonly int _ownPid;
        private TraceEventSession? _session;
        private Thread? _thread;
        private volatile bool _disposed;
        /// <summary>
        /// True from a successful Start until Stop; stays false when the session could not be
        /// created.
        /// </summary>
        public bool IsRunning => _session != null;

        /// <summary>(pid, remoteIp, bytes, remotePort) für jeden TCP-Send.</summary>
        public event Action<int, string, long, int>? OnTcpSend;

        /// <summary>
        /// Scope roots and the device map are built once here; roots later only grow through
        /// AddScopeRoots, and the map is rebuilt on a lookup miss.
        /// </summary>
        public EtwFileIoMonitor(PidActivityTracker tracker,
                                System.Collections.Generic.IEnumerable<string> monitoredFolderNames, int ownPid = 0)
        {
            _tracker = tracker;
            _ownPid = ownPid;
            _scopeRoots = BuildScopeRoots(monitoredFolderNames);
            _deviceMap = BuildDeviceMap();
        }

        public void Start()
        {
            try
            {
                // Veraltete Session mit gleichem Namen verwerfen (z. B. nach Absturz).
                try { TraceEventSession.GetActiveSession(SessionName)?.Dispose(); } catch { }
                _session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create)
                { StopOnDispose = true };
                // These keyword groups feed the handlers wired below: file write, create and
                // rename, IPv4 and IPv6 TCP sends, and process starts.
                _session.EnableKernelProvider(
                    KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.FileIOInit
                    | KernelTraceEventParser.Keywords.NetworkTCPIP | KernelTraceEventParser.Keywords.Process);
                var kernel = _session.Source.Kernel;
                kernel.FileIOWrite += d => OnEvent(d.ProcessID, d.FileName, FileActivityType.Modify, null);
                kernel.FileIOCreate += d => OnEvent(d.ProcessID, d.FileName, FileActivityType.Create, null);
                // The rename event names the file as it was before the rename, so the new extension
                // is unknown here; BulkChangeDetector's watcher records it with both names.
                kernel.FileIORename += d => OnEvent(d.ProcessID, d.FileName, FileActivityType.Rename, null);
                // TCP handlers skip the scope, own-PID and cache logic entirely; subscribers get
                // the raw PID, destination address, byte count and destination port.
                kernel.TcpIpSend += d => OnTcpSend?.Invoke(d.ProcessID, d.daddr.ToString(), d.size, d.dport);
                kernel.TcpIpSendIPV6 += d => OnTcpSend?.Invoke(d.ProcessID, d.daddr.ToString(), d.size, d.dport);
                kernel.ProcessStart += d => _pidCache.TryRemove(d.ProcessID, out _);
                // Source.Process blocks while the session runs, so it lives on a background
                // thread; its exceptions are logged only while the monitor is not disposed.
                _thread = new Thread(() =>
                {
                    try { _session.Source.Process(); }
                    catch (Exception ex) { if (!_disposed) Log.Warning("EtwFileIoMonitor: processing stopped: " + ex.Message); }
                })
                { IsBackground = true, Name = "GuardEtwFileIo" };
                _thread.Start();
                Log.Agent($"EtwFileIoMonitor: started ({_scopeRoots.Length} scope roots, {_deviceMap.Count} volumes)");
            }
            catch (Exception ex)
            {
                // Any failure leaves _session null, so IsRunning reports false and Stop has no
                // session to dispose.
                Log.Warning("EtwFileIoMonitor: disabled (" + ex.Message + ") — guard continues on FSW + canary");
                try { _session?.Dispose(); } catch { }
                _session = null;
            }
        }

        private void OnEvent(int pid, string? rawName, FileActivityType type, string? newExt)
        {
            // Events from PIDs of 4 or below and events without a file name are dropped before any
            // path work.
            if (_disposed || pid <= 4 || string.IsNullOrEmpty(rawName)) return;
            if (_ownPid != 0 && pid == _ownPid) return; // Agent-eigenes I/O nie bewerten
            // NT-Device-Map → DOS-Laufwerkspfad, dann Scope-Clamp
            var path = NormalizeDevicePath(rawName!, _deviceMap);
            // Example: with \Device\HarddiskVolume3 mapped to C:,
            // \Device\HarddiskVolume3\Users\a\x.docx becomes C:\Users\a\x.docx; a path still
            // starting with \Device\ triggers a full A–Z re-enumeration under the lock for every
            // such event.
            if (path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            {
                // Kein Mapping: Device-Map neu enumerieren und erneut versuchen; bleibt es ein Device-Pfad → verwerfen und zählen.
                path = NormalizeDevicePath(rawName!, RebuildDeviceMapOnce());
                if (path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) { RecordUnresolvedMiss(rawName!); return; }
            }
            // Scope and the ignore list are checked before PID resolution, so out-of-scope writes
            // cost no process lookup or signature check.
            if (!IsInScope(path, _scopeRoots)) return;
            if (BulkChangeDetector.IsIgnoredPath(path)) return;

            var (procPath, sig, sess) = ResolvePid(pid);
            var procName = procPath != null ? System.IO.Path.GetFileName(procPath) : null;
            // The tracker receives a null newExt for every ETW event, renames included.
            _tracker.RecordEvent(pid, procName, procPath, sig, path, type, newExt);

            // Entropie-Messung im Hintergrund, nicht auf dem ETW-Thread.
            if (type == FileActivityType.Modify)
            {
                var capturedTracker  = _tracker;
                var cPid             = pid;
                var cName            = procName;
                var cPath            = procPath;
                var cSigned          = sig;
                var cFile            = path;
                // Fire-and-forget: the measurement writes its result into the tracker, and this
                // method neither waits for it nor observes its exceptions.
                _ = Task.Run(() => BulkChangeDetector.MeasureEntropyInto(
                    capturedTracker, cPid, cName, cPath, cSigned, cFile));
            }

            // The lock serialises enqueue-and-trim so concurrent events cannot trim past the
            // limit; at most RecentMax entries remain after each append.
            lock (_recentLock)
            {
                _recent.Enqueue((path, pid, procPath, sig, sess, DateTime.UtcNow));
                while (_recent.Count > RecentMax && _recent.TryDequeue(out _)) { }
            }
        }

        /// <summary>PID → (ExePath, SignerTrusted, Session), gecacht.</summary>
        private (string? Path, bool? Signed, int Session) ResolvePid(int pid)
        {
            // Past 512 entries the whole cache is cleared rather than evicted one by one, so the
            // next lookup for every PID pays the process and signature cost again.
            if (_pidCache.Count > PidCacheMax) _pidCache.Clear();
            return _pidCache.GetOrAdd(pid, p =>
            {
                // A process that has exited or cannot be opened yields a null path and session -1;
                // with no path, Signed is null, meaning unknown rather than unsigned. Concurrent
                // first lookups of one PID may each run this factory, and one result is kept.
                string? ExePath = null;
                int Session = -1;
                try
                {
                    using var proc = Process.GetProcessById(p);
                    ExePath = proc.MainModule?.FileName;
                    Session = proc.SessionId;
                }
                catch { }
                bool? Signed = ExePath == null ? null
                    : AuthenticodeVerifier.IsTrustedSigned(ExePath);
                return (ExePath, Signed, Session);
            });
        }

        /// <summary>
        /// Device-Map neu enumerieren; die neue Map wird nur übernommen, wenn sie nicht leer ist.
        /// </summary>
        private IReadOnlyDictionary<string, string> RebuildDeviceMapOnce()
        {
            // The lock keeps two threads from rebuilding at once; an empty enumeration keeps the
            // previous map, so a failed rebuild cannot erase every mapping.
            lock (_deviceMapLock)
            {
                var fresh = BuildDeviceMap();
                if (fresh.Count > 0) _deviceMap = fresh;
                return _deviceMap;
            }
        }

        /// <summary>
        /// Zählt ein verworfenes Event auf einem Volume ohne Laufwerksbuchstaben; gewarnt wird einmal pro Volume.
        /// </summary>
        private void RecordUnresolvedMiss(string rawName)
        {
            // n is the total across all volumes, shown in the one warning each volume gets.
            var n = Interlocked.Increment(ref _deviceUnresolvedMisses);
            if (ShouldLogUnresolvedVolume(rawName))
                Log.Warning($"EtwFileIoMonitor: dropping ETW file events on '{ExtractDeviceVolume(rawName)}' — no drive letter (recovery/system partition, outside monitored scope); further misses on it are counted silently ({n} total so far).");
        }

        /// <summary>True nur beim ersten Miss auf einem Volume.</summary>
        internal bool ShouldLogUnresolvedVolume(string rawName)
        {
            // HashSet.Add returns false for a volume already present, so only the first miss per
            // volume returns true.
            var vol = ExtractDeviceVolume(rawName);
            lock (_missLogLock) { return _warnedUnresolvedVolumes.Add(vol); }
        }

        /// <summary>
        /// Volume-Präfix eines NT-Devicepfads: '\Device\HarddiskVolume12\Program Files\app.exe' → '\Device\HarddiskVolume12'.
        /// </summary>
        internal static string ExtractDeviceVolume(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return rawName ?? "";
            if (!rawName.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return rawName;
            // The leading backslash makes parts[0] empty, so parts[1] and parts[2] are the Device
            // segment and the volume name; a non-device path is returned unchanged.
            var parts = rawName.Split('\\');     // "", "Device", "<Volume>", "rest…"
            return parts.Length >= 3 ? @"\" + parts[1] + @"\" + parts[2] : rawName;
        }

        // Test-Accessor (White-Box)
        internal long DeviceUnresolvedMissesForTest => Interlocked.Read(ref _deviceUnresolvedMisses);

        /// <summary>
        /// Jüngster schreibender Prozess für den Pfad innerhalb des Fensters, auch wenn der Prozess schon beendet ist.
        /// </summary>
        public (int Pid, string? ProcPath, bool? Signed, int Session)? TryGetRecentWriter(string path, TimeSpan window)
        {
            // Scans the whole ring; with >=, the later-enqueued entry wins on equal timestamps.
            // Paths compare case-insensitively but otherwise exactly, so callers must pass the
            // drive-letter form OnEvent stored. Example: writes to C:\a.txt by PID 10 at t and PID
            // 20 at t+1s, both in the window, return PID 20.
            var floor = DateTime.UtcNow - window;
            (int, string?, bool?, int)? best = null;
            var bestTs = DateTime.MinValue;
            foreach (var e in _recent)
            {
                if (e.TsUtc < floor) continue;
                if (!string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
                if (e.TsUtc >= bestTs) { bestTs = e.TsUtc; best = (e.Pid, e.ProcPath, e.Signed, e.Session); }
            }
            return best;
        }

        /// <summary>IPidResolver: wie TryGetRecentWriter, nur der PID.</summary>
        public bool TryResolvePid(string path, TimeSpan window, out int pid)
        {
            // A miss returns false with pid 0, so callers must use the return value, not the pid,
            // to detect it.
            var r = TryGetRecentWriter(path, window);
            if (r is { } v) { pid = v.Pid; return true; }
            pid = 0; return false;
        }

        /// <summary>ProcessName, Pfad und Signaturstatus eines PID (aus dem Cache).</summary>
        public ProcInfo ResolveProcInfo(int pid)
        {
            // Uses the same cache as event handling, so an unknown PID triggers a process lookup
            // and signature check and is then cached.
            var (path, sig, _) = ResolvePid(pid);
            return new ProcInfo(path != null ? System.IO.Path.GetFileName(path) : null, path, sig);
        }

        /// <summary>PID, Pfad und Signaturstatus des jüngsten Writers.</summary>
        public bool TryResolveWriter(string path, TimeSpan window,
            out int pid, out string? procPath, out bool? signed)
        {
            var r = TryGetRecentWriter(path, window);
            if (r is { } v) { pid = v.Pid; procPath = v.ProcPath; signed = v.Signed; return true; }
            pid = 0; procPath = null; signed = null; return false;
        }

        // --- Test-Hooks ---
        internal void RecordRecentForTest(string path, int pid)
            => RecordRecentForTest(path, pid, DateTime.UtcNow);
        internal void RecordRecentForTest(string path, int pid, DateTime ts)
        {
            // Same enqueue-and-trim as OnEvent, with session -1 and an explicit timestamp so tests
            // can place entries outside a window.
            lock (_recentLock) { _recent.Enqueue((path, pid, null, null, -1, ts)); while (_recent.Count > RecentMax && _recent.TryDequeue(out _)) { } }
        }
        internal void RecordRecentForTest(string path, int pid, string? procPath,
            bool? signed)
        {
            lock (_recentLock) { _recent.Enqueue((path, pid, procPath, signed, -1, DateTime.UtcNow)); while (_recent.Count > RecentMax && _recent.TryDequeue(out _)) { } }
        }

        /// <summary>
        /// Normalises like BuildScopeRoots, so 'C:\Data\' and 'c:\data' both become 'c:\data\';
        /// blanks and duplicates are skipped and existing roots are never removed.
        /// </summary>
        public void AddScopeRoots(IEnumerable<string> dirs)
        {
            lock (_scopeLock)
            {
                var set = new System.Collections.Generic.List<string>(_scopeRoots);
                foreach (var d in dirs)
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    var norm = d.TrimEnd('\\').ToLowerInvariant() + "\\";
                    if (!set.Contains(norm, StringComparer.Ordinal)) set.Add(norm);
                }
                _scopeRoots = set.ToArray();
            }
        }

        internal string[] ScopeRootsForTest => _scopeRoots;

        /// <summary>NT-Device-Pfad → DOS-Laufwerkspfad; unauflösbares Device bleibt unverändert.</summary>
        internal static string NormalizeDevicePath(string raw, IReadOnlyDictionary<string, string> deviceMap)
        {
            // Example: the device must match followed by a backslash, or as the whole string, so
            // \Device\HarddiskVolume1 does not capture \Device\HarddiskVolume12\x; a match gives
            // drive plus remainder, C: + \x = C:\x.
            if (string.IsNullOrEmpty(raw)) return raw;
            if (!raw.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return raw; // already DOS-drive
            foreach (var (dev, drive) in deviceMap)
            {
                if (raw.StartsWith(dev + @"\", StringComparison.OrdinalIgnoreCase))
                    return drive + raw.Substring(dev.Length); // includes the leading backslash
                if (raw.Equals(dev, StringComparison.OrdinalIgnoreCase))
                    return drive;
            }
            return raw; // no mapping: clamp will reject the \Device\ origin
        }

        internal static bool IsInScope(string path, string[] scopeRootsLowerWithSlash)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var p = path.ToLowerInvariant();
            foreach (var r in scopeRootsLowerWithSlash)
                if (r.Length > 0 && p.StartsWith(r, StringComparison.Ordinal)) return true;
            return false;
        }

        private static string[] BuildScopeRoots(System.Collections.Generic.IEnumerable<string> folderNames)
        {
            var set = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var profile in CanaryNameGenerator.EnumerateUserProfiles())
                    foreach (var name in folderNames)
                    {
                        var root = Path.Combine(profile, name);
                        set.Add(root.TrimEnd('\\').ToLowerInvariant() + "\\");
                    }
            }
            catch { }
            return set.Distinct().ToArray();
        }

        /// <summary>
        /// Queries each letter A–Z into a 512-character buffer; when two letters report the same
        /// device string, the earlier letter is kept.
        /// </summary>
        private static Dictionary<string, string> BuildDeviceMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var sb = new System.Text.StringBuilder(512);
                for (char c = 'A'; c <= 'Z'; c++)
                {
                    var drive = c + ":";
                    sb.Clear();
                    if (QueryDosDevice(drive, sb, (uint)sb.Capacity) != 0)
                    {
                        var dev = sb.ToString();
                        if (!string.IsNullOrEmpty(dev) && !map.ContainsKey(dev))
                            map[dev] = drive;
                    }
                }
            }
            catch { }
            return map;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint QueryDosDevice(string lpDeviceName, System.Text.StringBuilder lpTargetPath,
            uint ucchMax);

        /// <summary>
        /// Disposing the session stops it through StopOnDispose and lets Source.Process return; the
        /// join waits up to two seconds, and Stop returns whether or not the thread ended.
        /// </summary>
        public void Stop()
        {
            try { _session?.Dispose(); } catch { }
            _session = null;
            try { _thread?.Join(TimeSpan.FromSeconds(2)); } catch { }
        }

        public void Dispose()
        {
            // The flag is set before Stop so events still being dispatched during teardown return
            // at OnEvent's first check and the processing thread's catch stays silent.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private static readonly AlriVio.Agent.Common.Logger Log = AlriVio.Agent.Common.Logger.Instance;
    }
}
