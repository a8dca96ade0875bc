using System.Collections.Concurrent;
using System.Net;
using AlriVio.Agent.Common.NetworkExfil;

namespace AlriVio.Agent.Common.Guards;

// NetworkExfilDetector.
//
// Two-tier detection operates on the per-record fields of RecordSend frames
// (destination IP, destination port, size):
//
//   1. C2 match - destination IP inside one of the known ransomware C2 CIDR
//      blocks. Single occurrence emits network_exfil_c2_match (baseScore 5).
//   2. Windowed exfil sum - a PID sends to a single non-whitelisted
//      destination for 60 seconds with total >= 100 MB, WITHOUT that PID
//      being a known benign uploader. Emits network_exfil_anomalous
//      (baseScore 3).
//
// Shipped in SHADOW mode unless NetworkExfilConfig.Enforce is set: events
// are logged but not published.
//
// Performance contract:
//   - Windows are keyed on (pid<<32 ^ destIp hash) in a ConcurrentDictionary.
//   - The 60-s window is per (pid, destIp), lazily allocated.
//   - The benign-uploader check is cached per PID.
public sealed class NetworkExfilDetector
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>
    /// Rolling window over which sends to one destination are summed.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReEmit = TimeSpan.FromSeconds(60);   // one-shot per (pid,destIp) per window — matches Window
    private static readonly TimeSpan Evict = TimeSpan.FromMinutes(5);    // evict stale windows after 5 min

    /// <summary>
    /// Anomalous-volume threshold — 100 MB in the rolling window.
    /// </summary>
    public const long AnomalousThresholdBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Destination ports excluded from the RecordSend path. 445/139 are SMB: legitimate file transfer generates sustained large sends that are indistinguishable by volume from ransomware exfiltration.
    /// </summary>
    private static readonly HashSet<int> ExcludedPorts = new() { 445, 139 };

    /// <summary>
    /// Benign uploader allow-list. Exact base-names (without extension) of
    /// major legitimate file-synchronisation and backup clients. A PID whose
    /// process base-name exactly matches one of these names is treated as a
    /// benign uploader and suppressed from network_exfil_anomalous.
    /// Matching is exact (OrdinalIgnoreCase) — it is NOT a prefix match —
    /// so a renamed copy like "dropbox-stealer.exe" does NOT receive the
    /// allow-list pass.
    ///
    /// Signature gating: even an exact name match is NOT sufficient on its
    /// own. The resolved binary must also be IsSigned=true; an unsigned or
    /// undetermined binary does not get the allow-list pass.
    ///
    /// LOLBins (powershell.exe, wscript.exe, cscript.exe, cmd.exe, mshta.exe,
    /// rundll32.exe, regsvr32.exe) live in UploaderDenyList and are rejected
    /// regardless of this list.
    /// </summary>
    private static readonly HashSet<string> BenignUploaderPrefixes_LowerNoExt = new(StringComparer.OrdinalIgnoreCase)
    {
        // OneDrive
        "onedrive",
        // Dropbox / Google Drive
        "dropbox",
        "googledrivefs",
        // Backup tools
        "veeam",
        "macrium",
        "reflect",
        "acronis",
        "alrivio.backup",
    };

    /// <summary>
    /// LOLBin / interpreter / scripting deny-list. A process name matching
    /// one of these entries (case-insensitive, exact) is never treated as a
    /// benign uploader.
    /// </summary>
    private static readonly HashSet<string> UploaderDenyList = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe",
        "pwsh.exe",
        "wscript.exe",
        "cscript.exe",
        "cmd.exe",
        "mshta.exe",
        "rundll32.exe",
        "regsvr32.exe",
    };

    // Known ransomware C2 destination CIDR blocks. Comparison loop is O(n) in
    // the list size; n=2 here.
    private static readonly string[] C2Cidrs =
    {
        "185.220.100.0/22",  // IsaacWiper C2
        "171.25.193.0/24",   // GentlemenRaas leak site
    };

    private readonly GuardEventBus _bus;
    private readonly int _ownPid;
    private readonly Func<int, ProcInfo> _resolveProc;
    private readonly NetworkExfilConfig _config;

    private readonly ConcurrentDictionary<long, ExfilWindow> _windows = new();

    // Per-PID benign-uploader cache. Avoids resolving the process and
    // checking the signature on every evaluation.
    private readonly ConcurrentDictionary<int, bool> _benignPidCache = new();

    // C2-match dedup: one GuardEvent per (pid, destIp) per Window so a sustained
    // connection to a C2 IP fires once per minute rather than once per packet.
    private readonly ConcurrentDictionary<string, DateTime> _c2Dedup = new();

    public NetworkExfilDetector(
        GuardEventBus bus,
        int ownPid,
        Func<int, ProcInfo> resolveProc,
        NetworkExfilConfig config)
    {
        _bus = bus;
        _ownPid = ownPid;
        _resolveProc = resolveProc;
        _config = config;
    }

    /// <summary>
    /// Called for every RecordSend ETW frame. Cheap-path: own-PID and PID &lt;= 4
    /// get short-circuited before any window allocation. C2 CIDR match emits
    /// a single 'c2_match' event because that signal is its own detection.
    /// Volume match records the bytes into the (pid, destIp) rolling window;
    /// the periodic evaluate path emits 'anomalous'.
    /// </summary>
    public void RecordSend(int pid, string destIp, int destPort, long bytes, DateTime now)
    {
        // PIDs 0 to 4, the agent's own PID and empty or negative sends are dropped before any
        // parsing or allocation.
        if (pid <= 4 || pid == _ownPid || bytes <= 0) return;
        if (ExcludedPorts.Contains(destPort)) return;

        if (!IPAddress.TryParse(destIp, out var parsedIp)) return;
        if (IpClassifier.IsAlwaysTrusted(parsedIp)) return;

        // Whitelisted addresses are skipped before the C2 test, so a whitelisted address inside a
        // C2 block never emits c2_match.
        if (IpClassifier.MatchesAny(_config.WhitelistIps, parsedIp)) return;

        // C2 CIDR match — fires once per (pid, destIp) per Window via _c2Dedup.
        if (IpClassifier.MatchesAny(C2Cidrs, parsedIp))
        {
            // The key is built from the raw destIp string, so two spellings of the same address
            // dedup separately.
            var c2Key = $"{pid}:{destIp}";
            // An entry older than Window lets the event fire again; the entry is overwritten only
            // when the event fires.
            if (!_c2Dedup.TryGetValue(c2Key, out var lastC2) ||
                (now - lastC2) > Window)
            {
                _c2Dedup[c2Key] = now;
                EmitC2(pid, destIp, now);
            }
            // A C2 hit never feeds the volume window, so the same traffic can't also raise
            // network_exfil_anomalous.
            return;
        }

        // The key mixes the PID into the high 32 bits and the destination string's hash into the
        // low 32, so two destinations whose hashes collide for one PID share a window and sum
        // their bytes.
        var key = (((long)pid) << 32) ^ (uint)destIp.GetHashCode();
        var w = _windows.GetOrAdd(key, _ => new ExfilWindow(pid, destIp));
        lock (w.Lock)
        {
            w.Sends.Add((now, bytes));
            w.Last = now;
        }
    }

    /// <summary>
    /// Periodic window evaluator. Sums bytes in the active 60-s window per
    /// (pid, destIp); emits 'anomalous' if the sum >= AnomalousThresholdBytes
    /// AND the PID is not known-benign. Evicts windows idle for >= 5 min.
    /// </summary>
    public void Evaluate(DateTime now)
    {
        var cutoff = now - Window;
        var toEvict = new List<long>();

        foreach (var kvp in _windows)
        {
            var w = kvp.Value;
            lock (w.Lock)
            {
                // Pruning comes before the eviction test, so a window is dropped only once every
                // send is older than Window and nothing was recorded for Evict (5 min).
                w.Sends.RemoveAll(s => s.When < cutoff);
                if (w.Sends.Count == 0 && w.Last < now - Evict)
                {
                    toEvict.Add(kvp.Key);
                    continue;
                }

                long total = 0;
                foreach (var s in w.Sends) total += s.Bytes;
                // Dropping below threshold re-arms the window, so a later burst emits at once
                // instead of waiting out ReEmit.
                if (total < AnomalousThresholdBytes)
                {
                    w.Emitted = false;
                    continue;
                }

                // Once over threshold, a window emits at most once per ReEmit (60 s); a sustained
                // 100 MB+ stream reports about once a minute.
                if (!w.Emitted || (now - w.LastEmit) >= ReEmit)
                {
                    // A benign uploader still sets Emitted and LastEmit, so the name and signature
                    // check runs at most once per ReEmit, and the cached verdict is reused.
                    if (IsBenignUploader(w.Pid)) { w.Emitted = true; w.LastEmit = now; continue; }
                    w.Emitted = true;
                    w.LastEmit = now;
                    EmitAnomalous(w.Pid, w.DestIp, total, now);
                }
            }
        }
        // Removal happens after the loop, so the dictionary is not changed during enumeration
        // under a window lock.
        foreach (var k in toEvict) _windows.TryRemove(k, out _);

        // Trim stale C2 dedup entries — entries older than Window are free.
        var c2DedupCutoff = now - Window;
        foreach (var kv in _c2Dedup)
            if (kv.Value < c2DedupCutoff) _c2Dedup.TryRemove(kv.Key, out _);

        // Trim stale benign-pid cache entries — entries whose PID has no live window left.
        if (!_benignPidCache.IsEmpty)
        {
            var activePids = new System.Collections.Generic.HashSet<int>();
            foreach (var window in _windows.Values)
                activePids.Add(window.Pid);
            // The verdict for a PID is dropped once it has no window, so a reused PID number is
            // resolved again instead of inheriting the old answer.
            foreach (var pidKey in _benignPidCache.Keys)
            {
                if (!activePids.Contains(pidKey))
                    _benignPidCache.TryRemove(pidKey, out _);
            }
        }
    }

    private bool IsBenignUploader(int pid)
    {
        if (_benignPidCache.TryGetValue(pid, out bool cached)) return cached;

        var info = _resolveProc(pid);
        // A null name becomes empty; it matches no allow-list entry, so an unresolved process is
        // never benign.
        var name = info.Name ?? "";
        // Required conditions (ALL must hold):
        //   1. Process is signed (IsSigned == true; null counts as unsigned).
        //   2. Not on the LOLBin / interpreter deny-list.
        //   3. Exact base-name match against BenignUploaderPrefixes (not a
        //      prefix scan), so "dropbox-stealer.exe" can't ride on "dropbox".
        bool ok = info.IsSigned == true
            && !UploaderDenyList.Contains(name)
            && BenignUploaderPrefixes_LowerNoExt.Contains(
                   System.IO.Path.GetFileNameWithoutExtension(name));
        // True and false verdicts are both cached until the PID's windows are gone or Clear runs.
        _benignPidCache[pid] = ok;
        return ok;
    }

    private void EmitAnomalous(int pid, string destIp, long total, DateTime now)
    {
        var info = _resolveProc(pid);
        if (!_config.Enforce)
        {
            // Division truncates to whole MB; the threshold of 104,857,600 bytes logs as mb=100.
            Log.Agent($"NetworkExfil SHADOW: would emit anomalous pid={pid} ({info.Name}) dest={destIp} mb={total / (1024 * 1024)}");
            return;
        }
        Log.Agent($"NetworkExfil: anomalous pid={pid} ({info.Name}) dest={destIp} mb={total / (1024 * 1024)} score=3");
        _bus.Publish(new GuardEvent
        {
            Source = "network",
            EventType = "network_exfil_anomalous",
            Pid = pid,
            ProcessName = info.Name,
            ProcessPath = info.Path,
            IsSigned = info.IsSigned,
            BaseScore = 3,
            AffectedFile = destIp,
            Metadata = new Dictionary<string, string>
            {
                ["destIp"] = destIp,
                ["bytes"] = total.ToString(),
            },
        });
    }

    // Destination IP matched a known ransomware C2 CIDR block. Baseline 5.
    private void EmitC2(int pid, string destIp, DateTime now)
    {
        // The process is resolved before the Enforce check, so shadow mode pays for the lookup
        // too.
        var info = _resolveProc(pid);
        if (!_config.Enforce)
        {
            Log.Agent($"NetworkExfil SHADOW: would emit c2_match pid={pid} dest={destIp}");
            return;
        }
        Log.Agent($"NetworkExfil: c2_match pid={pid} ({info.Name}) dest={destIp} score=5");
        _bus.Publish(new GuardEvent
        {
            Source = "network",
            EventType = "network_exfil_c2_match",
            Pid = pid,
            ProcessName = info.Name,
            ProcessPath = info.Path,
            IsSigned = info.IsSigned,
            BaseScore = 5,
            AffectedFile = destIp,
            Metadata = new Dictionary<string, string>
            {
                ["destIp"] = destIp,
            },
        });
    }

    public void Clear()
    {
        _windows.Clear();
        _benignPidCache.Clear();
        _c2Dedup.Clear();
    }

    /// <summary>
    /// Per-(pid, destIp) exfil window state. RecordSend appends to Sends; Evaluate drains
    /// stale entries and sums bytes. Lock is per-window so a busy PID does not
    /// serialise verdicts for other PIDs.
    /// </summary>
    private sealed class ExfilWindow
    {
        public int Pid { get; }
        public string DestIp { get; }
        public DateTime Last { get; set; }
        public bool Emitted { get; set; }
        public DateTime LastEmit { get; set; }
        public object Lock { get; } = new();
        public List<(DateTime When, long Bytes)> Sends { get; } = new();

        public ExfilWindow(int pid, string destIp)
        {
            Pid = pid;
            DestIp = destIp;
        }
    }
}
