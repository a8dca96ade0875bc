/*
 * Turns scored suspicious processes into responses: logging, alerting, suspending or killing them
 * on one background worker that drains a bounded queue. Execute drops suspend/kill actions aimed
 * at the agent itself, downgrades them to alert in learning mode, and enqueues the rest.
 * WorkerLoop dispatches each item, downgrading kill and suspend to alert while a rate limit is
 * active. Suspended processes sit in a concurrent map with a one-shot timer, and whichever of
 * HandleResume, HandleKill or the timeout removes the entry first handles it. Kills walk the child
 * tree, write a forensic JSON report and may quarantine the binary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Common.Guards;

namespace AlriVio.Agent.Common.Guards;

public sealed class ResponseEngine : IDisposable
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>
    /// Matched case-insensitively. KillProcessTree tests both the bare Process.ProcessName, which
    /// has no extension, and the name with ".exe" appended, so both "System" and "svchost.exe"
    /// match.
    /// </summary>
    private static readonly HashSet<string> ProtectedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "services.exe", "svchost.exe", "csrss.exe",
        "lsass.exe", "smss.exe", "wininit.exe", "winlogon.exe",
    };

    // ---- Kill Chain Hardening: quarantine safety ----
    // Roots computed once at startup: an EXE under any of these is treated as a
    // legit Windows/Program-Files binary and is NEVER moved to quarantine.
    private static readonly IReadOnlyList<string> SystemPrefixes = BuildSystemPrefixes();

    /// <summary>
    /// Each root ends in exactly one backslash, so "C:\Windows" becomes "C:\Windows\" and a sibling
    /// such as "C:\WindowsApps\x.exe" does not match. A folder that resolves empty or throws is
    /// skipped, so the result can hold fewer than three roots.
    /// </summary>
    private static string[] BuildSystemPrefixes()
    {
        var list = new List<string>();
        foreach (var f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            try { var p = Environment.GetFolderPath(f); if (!string.IsNullOrEmpty(p)) list.Add(p.TrimEnd('\\') + "\\"); }
            catch { }
        }
        return list.ToArray();
    }

    /// <summary>True when an EXE may be quarantined: it has a real path, is known-unsigned
    /// (IsSigned == false; null = untrusted = unsafe to move), and is not under a system root.</summary>
    internal static bool ShouldQuarantine(string processPath, bool? isSigned, IReadOnlyList<string> systemPrefixes)
    {
        if (string.IsNullOrEmpty(processPath)) return false;
        if (isSigned != false) return false; // signed (true) or unknown (null) → keep
        // Prefix match ignores case. An unsigned "c:\program files\app\x.exe" therefore still
        // returns false when the Program Files root is present.
        foreach (var root in systemPrefixes)
            if (!string.IsNullOrEmpty(root) && processPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Returns an NTSTATUS. DoSuspend treats only 0 as success, while HandleResume ignores the
    /// value NtResumeProcess returns.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(nint processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(nint processHandle);

    private readonly GuardConfig _config;
    private readonly GuardEventLog _eventLog;
    private readonly int _ownPid;
    private readonly string _ownInstallDir; // lower-cased, trailing '\' (empty if unknown)
    /// <summary>
    /// Bounded at 100 pending actions. Once full, Execute's Add blocks the caller until the worker
    /// takes an item.
    /// </summary>
    private readonly BlockingCollection<ResponseAction> _actionQueue = new(100);
    /// <summary>
    /// Keyed by PID. An entry exists from a successful suspend until a resume, a user kill, the
    /// timeout or Stop removes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, SuspendedProcess> _suspended = new();
    /// <summary>
    /// Timestamps of automatic kill attempts within the last 60 seconds. Only read and written
    /// under _rateLock.
    /// </summary>
    private readonly List<DateTime> _recentKills = new();
    private readonly object _rateLock = new();
    private Task? _workerTask;
    private volatile bool _disposed;
    /// <summary>
    /// Cleared by a delayed task in ActivateRateLimit. _rateLimitExpiry is never reset, so
    /// WorkerLoop checks both fields.
    /// </summary>
    private volatile bool _rateLimited;
    private DateTime? _rateLimitExpiry;

    /// <summary>
    /// Receives a message name and an anonymous payload. It is called from the worker thread, and
    /// ActivateRateLimit also calls it.
    /// </summary>
    public Action<string, object?>? OnSendIpc { get; set; }

    // Fires with the forensic report (anonymous {time,process,path,pid,
    // runningScore,peakScore,actionTaken,events}) right after the forensic
    // report JSON is written, so a transport can forward it to the backend.
    // Mirrors OnSendIpc's decoupling so ResponseEngine carries no transport dependency.
    public Action<object>? OnForensicReportReady { get; set; }

    /// <summary>
    /// An ownPid of 0 disables the PID self-check. The install dir defaults to the app base
    /// directory and is normalised, so "C:\Agent\" and "C:\Agent" both become "c:\agent\".
    /// </summary>
    public ResponseEngine(GuardConfig config, GuardEventLog eventLog, int ownPid = 0, string? ownInstallDir = null)
    {
        _config = config;
        _eventLog = eventLog;
        _ownPid = ownPid;
        string dir = ownInstallDir ?? AppContext.BaseDirectory;
        _ownInstallDir = string.IsNullOrEmpty(dir) ? "" : dir.TrimEnd('\\').ToLowerInvariant() + "\\";
    }

    /// <summary>
    /// Queued actions are processed only after this has started the worker.
    /// </summary>
    public void Start()
    {
        _workerTask = Task.Run(WorkerLoop);
        Log.Agent("ResponseEngine: started");
    }

    public void Execute(string action, PidScore pidScore)
    {
        if (_disposed) return;

        // Own-process refusal. Never
        // enqueue a suspend/kill action whose target is our own service or a
        // process under our install dir, EVEN IN LEARNING MODE (logging a
        // would-kill of ourselves is noise).
        if (ShouldRefuseSelfAction(action, pidScore.Pid, pidScore.ProcessPath))
        {
            Log.Error($"ResponseEngine: refusing self-{action} on PID {pidScore.Pid} ({pidScore.ProcessName}) — own agent process");
            return;
        }

        if (_config.LearningMode)
        {
            string originalAction = action;
            // The event keeps the original name: a "kill" records learning_would_kill tagged
            // WOULD_KILL and then queues "alert". Log and alert actions are queued unchanged but
            // still record a would-event.
            action = action == "kill" || action == "suspend" ? "alert" : action;
            _eventLog.Add(new GuardEvent
            {
                Source = "response",
                EventType = $"learning_would_{originalAction}",
                Pid = pidScore.Pid,
                ProcessName = pidScore.ProcessName,
                BaseScore = pidScore.RunningScore,
            }, $"WOULD_{originalAction.ToUpperInvariant()}");
        }
        _actionQueue.Add(new ResponseAction { Action = action, Score = pidScore });
    }

    /// <summary>
    /// Does nothing when the PID is no longer in the map, for example after the timeout already
    /// killed it. If the timer callback is already running, its TryRemove fails because the entry
    /// is gone.
    /// </summary>
    public void HandleResume(int pid)
    {
        if (_suspended.TryRemove(pid, out var process))
        {
            process.TimeoutTimer?.Dispose();
            try
            {
                using var proc = global::System.Diagnostics.Process.GetProcessById(pid);
                NtResumeProcess(proc.Handle);
                Log.Agent($"ResponseEngine: resumed PID {pid} ({process.ProcessName})");
            }
            catch (Exception ex)
            {
                Log.Error($"ResponseEngine: resume failed for PID {pid}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Unlike DoKill, a user-requested kill skips the rate limit and quarantine. It writes its
    /// report as "user_kill".
    /// </summary>
    public void HandleKill(int pid)
    {
        if (_suspended.TryRemove(pid, out var process))
        {
            process.TimeoutTimer?.Dispose();
            if (ShouldRefuseSelfAction("kill", pid, process.Score.ProcessPath))
            {
                Log.Error($"ResponseEngine: refusing self-kill on PID {pid} — own agent process");
                return;
            }
            KillProcessTree(pid);
            WriteForensicReport(process.Score, "user_kill");
        }
    }

    /// <summary>True when a suspend/kill action targets the
    /// agent service itself or a process under its own install dir.</summary>
    internal bool ShouldRefuseSelfAction(string action, int pid, string processPath)
    {
        if (action != "kill" && action != "suspend") return false;
        // A zero _ownPid means the agent's PID is unknown, so only the path check applies.
        if (_ownPid != 0 && pid == _ownPid) return true;
        return IsUnderOwnInstallDir(processPath);
    }

    /// <summary>True when path is under the agent install dir — belt-suspenders for
    /// the helper/updater even when their PID differs (separate processes).</summary>
    private bool IsUnderOwnInstallDir(string? processPath)
    {
        // The path is stripped of leading whitespace and lowercased, then compared ordinally with
        // the already-lowered dir. The trailing backslash keeps "c:\agentx\tool.exe" from matching
        // "c:\agent\".
        return !string.IsNullOrEmpty(_ownInstallDir)
            && !string.IsNullOrEmpty(processPath)
            && processPath.TrimStart().ToLowerInvariant().StartsWith(_ownInstallDir, StringComparison.Ordinal);
    }

    // Test seam only - number of actions queued but not yet processed.
    internal int QueuedActionCountForTest => _actionQueue.Count;

    /// <summary>
    /// Runs until the queue is completed and empty or the engine is disposed. A single consumer
    /// means actions run strictly one after another.
    /// </summary>
    private void WorkerLoop()
    {
        foreach (var item in _actionQueue.GetConsumingEnumerable())
        {
            if (_disposed) return;
            try
            {
                // Kill and suspend become alert for the rest of the cooldown. DoKill still checks
                // the limit itself, because the limit can trip between items.
                if (_rateLimited && _rateLimitExpiry > DateTime.UtcNow)
                {
                    if (item.Action is "kill" or "suspend")
                    {
                        item.Action = "alert";
                        Log.Agent($"ResponseEngine: rate limited, downgrading {item.Score.Pid} to alert");
                    }
                }

                // An unknown action string matches no case and is dropped silently.
                switch (item.Action)
                {
                    case "log":
                        DoLog(item.Score);
                        break;
                    case "alert":
                        DoAlert(item.Score);
                        break;
                    case "suspend":
                        DoSuspend(item.Score);
                        break;
                    case "kill":
                        DoKill(item.Score);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"ResponseEngine: action {item.Action} failed: {ex.Message}");
            }
        }
    }

    private void DoLog(PidScore score)
    {
        Log.Agent($"ResponseEngine: LOG PID {score.Pid} ({score.ProcessName}) score={score.RunningScore}");
    }

    private void DoAlert(PidScore score)
    {
        Log.Agent($"ResponseEngine: ALERT PID {score.Pid} ({score.ProcessName}) score={score.RunningScore}");
    }

    private void DoSuspend(PidScore score)
    {
        try
        {
            // A PID already awaiting a decision is not suspended twice, which would leave a second
            // timer behind.
            if (_suspended.ContainsKey(score.Pid))
            {
                Log.Agent($"ResponseEngine: PID {score.Pid} already suspended, skipping suspend");
                return;
            }

            // GetProcessById throws ArgumentException when no process has that PID. The first
            // catch below handles it as an already-dead process.
            using var proc = global::System.Diagnostics.Process.GetProcessById(score.Pid);
            var status = NtSuspendProcess(proc.Handle);
            if (status != 0)
            {
                Log.Error($"ResponseEngine: NtSuspendProcess failed for PID {score.Pid}, NTSTATUS={status}");
                return;
            }

            Log.Agent($"ResponseEngine: SUSPENDED PID {score.Pid} ({score.ProcessName})");

            // The timer is created disarmed and only armed after the map entry exists. That way
            // the timeout callback can never run before there is an entry for it to remove.
            var timer = new Timer(
                _ => OnSuspendTimeout(score.Pid),
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);

            _suspended[score.Pid] = new SuspendedProcess
            {
                Pid = score.Pid,
                ProcessName = score.ProcessName,
                Score = score,
                SuspendedAt = DateTime.UtcNow,
                TimeoutTimer = timer,
            };

            // A configured timeout of 0 or below becomes 1 second.
            int timeoutSec = Math.Max(1, _config.SuspendTimeoutSec);
            timer.Change(TimeSpan.FromSeconds(timeoutSec), Timeout.InfiniteTimeSpan);

            // The prompt shows the points per source and the files the process touched.
            string breakdown, affectedFiles;
            // The events list is read under the score's lock. Events from source A worth 30 and 20
            // plus source B worth 10 produce "A 50, B 10".
            lock (score.Lock)
            {
                breakdown = string.Join(", ", score.Events.GroupBy(e => e.Source).Select(g => $"{g.Key} {g.Sum(e => e.Points)}"));
                // At most 10 distinct non-null file paths, one per line.
                affectedFiles = string.Join("\n", score.Events.Select(e => e.AffectedFile).OfType<string>().Distinct().Take(10));
            }
            OnSendIpc?.Invoke("GUARD_SUSPEND_PROMPT", new
            {
                pid = score.Pid,
                processName = score.ProcessName,
                processPath = score.ProcessPath,
                score = score.RunningScore,
                timeout = timeoutSec,
                reason = $"{_suspended.Count} suspended",
                breakdown,
                affectedFiles,
            });
        }
        catch (ArgumentException)
        {
            Log.Agent($"ResponseEngine: PID {score.Pid} already dead, skipping suspend");
        }
        catch (Exception ex)
        {
            Log.Error($"ResponseEngine: suspend failed for PID {score.Pid}: {ex.Message}");
        }
    }

    private void DoKill(PidScore score)
    {
        // This kill is recorded before the thresholds are checked, so the kill that trips the
        // limit is itself downgraded to an alert.
        CheckRateLimit();
        if (_rateLimited)
        {
            DoAlert(score);
            return;
        }

        // Children are killed first, then the report is written, then the binary is moved.
        KillProcessTree(score.Pid);
        WriteForensicReport(score, "auto_kill");
        QuarantineBinary(score.ProcessPath, score.IsSigned);

        OnSendIpc?.Invoke("GUARD_KILL_NOTIFICATION", new
        {
            pid = score.Pid,
            processName = score.ProcessName,
            score = score.RunningScore,
        });

        Log.Agent($"ResponseEngine: KILLED tree PID {score.Pid} ({score.ProcessName}) score={score.RunningScore}");
    }

    /// <summary>
    /// Runs on a thread-pool thread, concurrently with the worker. TryRemove makes it lose cleanly
    /// to a resume or user kill that came first.
    /// </summary>
    private void OnSuspendTimeout(int pid)
    {
        if (_suspended.TryRemove(pid, out var process))
        {
            process.TimeoutTimer?.Dispose();
            Log.Agent($"ResponseEngine: suspend timeout for PID {pid}, auto-killing");
            KillProcessTree(pid);
            WriteForensicReport(process.Score, "timeout_kill");
        }
    }

    /// <summary>
    /// Recursion goes at most five levels below the root (depths 0 to 5). PIDs below 10 are
    /// skipped, and children are killed before their parent.
    /// </summary>
    private void KillProcessTree(int pid, int depth = 0)
    {
        if (depth > 5) return;
        if (pid < 10) return;
        if (_ownPid != 0 && pid == _ownPid)
        {
            Log.Error($"ResponseEngine: refusing to kill own service PID {pid} in process tree");
            return;
        }

        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {pid}");

            // If the WMI query fails, the empty catch skips only the children and the parent is
            // still killed.
            foreach (var obj in searcher.Get())
            {
                int childPid = Convert.ToInt32(obj["ProcessId"]);
                KillProcessTree(childPid, depth + 1);
            }
        }
        catch { }

        try
        {
            using var process = global::System.Diagnostics.Process.GetProcessById(pid);
            if (ProtectedProcesses.Contains(process.ProcessName)
                || ProtectedProcesses.Contains(process.ProcessName + ".exe"))
                return;

            // Also via FS path: an in-tree child of the agent
            // could be the helper/updater with a different PID.
            string? childPath = null;
            // Reading MainModule can throw. That leaves childPath null, which IsUnderOwnInstallDir
            // treats as not the agent's own path.
            try { childPath = process.MainModule?.FileName; } catch { }
            if (IsUnderOwnInstallDir(childPath))
            {
                Log.Error($"ResponseEngine: refusing to kill own install-dir process PID {pid} ({process.ProcessName})");
                return;
            }

            process.Kill();
        }
        catch (ArgumentException)
        {
        }
        catch (Exception ex)
        {
            Log.Error($"ResponseEngine: kill PID {pid} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes a report named yyyyMMddHHmmss-PID.json in UTC. Any failure, including in cleanup, is
    /// logged and not rethrown.
    /// </summary>
    private void WriteForensicReport(PidScore score, string actionTaken)
    {
        try
        {
            Directory.CreateDirectory(Constants.GuardForensicDir);

            // Anonymous object: it carries no serialization annotations, so every
            // property, including `events`, is serialized.
            var report = new
            {
                time = DateTime.UtcNow.ToString("o"),
                process = score.ProcessName,
                path = score.ProcessPath,
                pid = score.Pid,
                runningScore = score.RunningScore,
                peakScore = score.PeakScore,
                actionTaken,
                events = score.Events.Select(e => new { e.Source, e.EventType, e.Points, e.AffectedFile }).ToList(),
            };

            string json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
            string fileName = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{score.Pid}.json";
            string path = Path.Combine(Constants.GuardForensicDir, fileName);
            File.WriteAllText(path, json);
            Log.Agent($"ResponseEngine: forensic report written to {path}");

            // Hand it to the transport layer for the backend. Best-effort — never blocks the agent.
            try { OnForensicReportReady?.Invoke(report); }
            catch (Exception ex) { Log.Error("ResponseEngine: forensic report send failed: " + ex.Message); }

            // Pruning runs after every write, so the folder stays near 20 reports.
            CleanupForensicReports();
        }
        catch (Exception ex)
        {
            Log.Error($"ResponseEngine: forensic report failed: {ex.Message}");
        }
    }

    /// <summary>
    /// File names start with a UTC timestamp, so sorting names in descending order puts the newest
    /// first. With 23 reports, the 3 oldest are deleted and failures are ignored.
    /// </summary>
    private static void CleanupForensicReports()
    {
        try
        {
            var files = Directory.GetFiles(Constants.GuardForensicDir, "*.json")
                .OrderByDescending(f => f)
                .Skip(20);
            foreach (var file in files)
                File.Delete(file);
        }
        catch { }
    }

    /// <summary>
    /// The moved file gets a timestamp prefix and the ReadOnly, Hidden and System attributes. If
    /// the file is still locked or the move fails, the error is logged and the binary stays where
    /// it was.
    /// </summary>
    private static void QuarantineBinary(string? processPath, bool? isSigned)
    {
        // Kill Chain Hardening: re-check path, signature, and non-system roots before moving.
        if (!ShouldQuarantine(processPath, isSigned, SystemPrefixes))
        {
            if (!string.IsNullOrEmpty(processPath))
                Log.Agent("ResponseEngine: quarantine skipped (signed/system path): " + processPath);
            return;
        }
        if (!File.Exists(processPath))
            return;

        try
        {
            Directory.CreateDirectory(Constants.GuardQuarantineDir);

            string destName = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Path.GetFileName(processPath)}";
            string destPath = Path.Combine(Constants.GuardQuarantineDir, destName);

            File.Move(processPath, destPath);
            File.SetAttributes(destPath, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);

            Log.Agent($"ResponseEngine: quarantined {processPath} -> {destPath}");
        }
        catch (Exception ex)
        {
            Log.Error($"ResponseEngine: quarantine failed for {processPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Drops entries older than 60 seconds, adds now, then checks two thresholds. Burst counts
    /// entries in the last 10 seconds: with RateLimitBurst 3, a third kill within 10 seconds trips
    /// the limit. Sustained counts everything left in the 60-second window.
    /// </summary>
    private void CheckRateLimit()
    {
        lock (_rateLock)
        {
            var now = DateTime.UtcNow;
            _recentKills.RemoveAll(t => (now - t).TotalSeconds > 60);
            _recentKills.Add(now);

            int last10sec = _recentKills.Count(t => (now - t).TotalSeconds <= 10);
            if (last10sec >= _config.RateLimitBurst)
            {
                ActivateRateLimit();
                return;
            }

            if (_recentKills.Count >= _config.RateLimitSustained)
            {
                ActivateRateLimit();
            }
        }
    }

    /// <summary>
    /// Runs under _rateLock. It does nothing while a limit is already active, so the flag, expiry,
    /// notification and delayed reset happen once per cooldown.
    /// </summary>
    private void ActivateRateLimit()
    {
        if (_rateLimited) return;
        _rateLimited = true;
        _rateLimitExpiry = DateTime.UtcNow.AddMinutes(_config.RateLimitCooldownMin);
        Log.Agent($"ResponseEngine: RATE LIMITED — kills paused for {_config.RateLimitCooldownMin} min");

        OnSendIpc?.Invoke("GUARD_RATE_LIMIT", new
        {
            cooldownMin = _config.RateLimitCooldownMin,
            suspendedCount = _suspended.Count,
        });

        // The continuation clears only the flag. The expiry field keeps its old value.
        _ = Task.Delay(TimeSpan.FromMinutes(_config.RateLimitCooldownMin)).ContinueWith(_ =>
        {
            _rateLimited = false;
            Log.Agent("ResponseEngine: rate limit expired, resuming normal operation");
        });
    }

    /// <summary>
    /// Waits at most 2 seconds for the worker. Processes still suspended are then killed rather
    /// than resumed, with no forensic report.
    /// </summary>
    public void Stop()
    {
        _actionQueue.CompleteAdding();
        try
        {
            _workerTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch { }

        foreach (var item in _suspended.Values)
        {
            item.TimeoutTimer?.Dispose();
            KillProcessTree(item.Pid);
        }
        _suspended.Clear();
    }

    /// <summary>
    /// _disposed is set before Stop, so the worker leaves on its next item and Execute returns
    /// early. The queue is disposed only after Stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _actionQueue.Dispose();
    }
}

/// <summary>
/// Action is settable because WorkerLoop rewrites it to "alert" while rate limited.
/// </summary>
internal class ResponseAction
{
    public string Action { get; set; } = "";
    public PidScore Score { get; set; } = null!;
}

/// <summary>
/// One entry per suspended PID. TimeoutTimer is the one-shot timer that auto-kills the process
/// unless a resume or kill removes the entry first.
/// </summary>
internal class SuspendedProcess
{
    public int Pid { get; init; }
    public string ProcessName { get; init; } = null!;
    public PidScore Score { get; init; } = null!;
    public DateTime SuspendedAt { get; init; }
    public Timer TimeoutTimer { get; init; } = null!;
}
