/*
 * Watches Windows process starts through WMI and raises guard events when a listed system tool is
 * run with a command line that deletes backups or shadow copies, disables recovery, or stops or
 * disables backup-related services. Each start event is filtered by image name on the WMI callback
 * thread, then handed to a pool task that reads the command line and parent process, scores the
 * command, adds a parent-path score and publishes the result to the shared event bus. The volatile
 * disposed flag is checked at both stages so work queued before Dispose returns early.
 */
using System.Management;
using AlriVio.Agent.Common.Security;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Monitors process creation events via WMI Win32_ProcessStartTrace for suspicious shadow copy deletion commands.
/// On each watched process start, captures the full command line + parent process info,
/// scores the command and its parent, and publishes a GuardEvent when the command is suspicious.
/// </summary>
public sealed class ProcessStartWatcher : IDisposable
{
    /// <summary>
    /// Shared logger instance used by both the WMI callback thread and the pool tasks.
    /// </summary>
    private static readonly Logger Log = Logger.Instance;
    private readonly GuardEventBus _eventBus;
    private ManagementEventWatcher? _watcher;
    /// <summary>
    /// Volatile so the WMI callback and pool threads see Dispose without locking.
    /// </summary>
    private volatile bool _disposed;

    // Processes to monitor — system tools abused to delete backups or disable recovery
    private static readonly HashSet<string> WatchedProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "vssadmin.exe", "wmic.exe", "bcdedit.exe", "wbadmin.exe",
        "reagentc.exe", "net.exe", "net1.exe", "sc.exe"
    };

    /// <summary>
    /// The event bus is only used to publish finished events; the watcher never reads from it.
    /// </summary>
    public ProcessStartWatcher(GuardEventBus eventBus) => _eventBus = eventBus;

    /// <summary>
    /// True only while a watcher object is held; a failed Start or a Stop leaves it false.
    /// </summary>
    public bool IsRunning => _watcher != null;

    public void Start()
    {
        try
        {
            // Win32_ProcessStartTrace delivers an event per process start system-wide, so
            // filtering happens in OnProcessStart rather than in the query.
            _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
            _watcher.EventArrived += OnProcessStart;
            _watcher.Start();
            Log.Agent("ProcessStartWatcher: WMI event watcher started");
        }
        catch (Exception ex)
        {
            Log.Error($"ProcessStartWatcher: WMI start failed: {ex.Message}");
            // Cleared so IsRunning reports false after a failed start.
            _watcher = null;
        }
    }

    private void OnProcessStart(object sender, EventArrivedEventArgs e)
    {
        if (_disposed) return;
        try
        {
            var processName = e.NewEvent["ProcessName"]?.ToString();
            // The name match ignores case, so "VSSADMIN.EXE" and "vssadmin.exe" are both handled.
            if (processName == null || !WatchedProcesses.Contains(processName))
                return;

            // The IDs are read here, on the WMI thread, so the queued task gets plain integers
            // rather than the event object.
            var pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
            var parentPid = Convert.ToInt32(e.NewEvent["ParentProcessID"]);

            // Async processing to keep WMI thread responsive
            _ = Task.Run(() => ProcessEventAsync(processName, pid, parentPid));
        }
        catch (Exception ex)
        {
            Log.Error($"ProcessStartWatcher: event handler failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the thread pool; every failure is logged and swallowed, so a bad event never reaches
    /// the caller.
    /// </summary>
    private void ProcessEventAsync(string processName, int pid, int parentPid)
    {
        if (_disposed) return;
        try
        {
            Log.Agent($"ProcessStartWatcher: {processName} (PID {pid}) started, parent PID {parentPid}");
            
            // Attempt to capture command line; short retry if fast-exit spawn
            var (commandLine, parentName, parentPath) = CaptureCommandLine(pid, parentPid);
            
            // Analyze command when command line is available
            var (baseScore, eventType) = AnalyzeCommand(processName, commandLine);
            
            // Parent scoring is added only after the command alone scored above zero, so a
            // suspicious parent can raise but never create an event. For example, "vssadmin delete
            // shadows /all /quiet" scores 4 and a parent under c:\windows\system32\ brings it to
            // 1, and it is still published.
            if (baseScore <= 0) return; // not VSS/recovery-related
            
            // Apply parent scoring
            baseScore += ScoreParent(parentPath);

            // Resolve attributed process info for ScoringEngine
            var (_, procPath) = QueryProcessInfo(pid);
            // The process path is queried again here, so it is null if the process has already
            // exited; IsSigned is then null rather than false.
            var result = new GuardEvent
            {
                Source = "vss",
                EventType = eventType,
                Pid = pid,
                ProcessName = processName,
                ProcessPath = procPath,
                IsSigned = procPath != null ? AuthenticodeVerifier.IsTrustedSigned(procPath) : (bool?)null,
                BaseScore = baseScore,
                Metadata = new()
                {
                    ["commandLine"] = commandLine ?? "(unavailable)",
                    ["parentPid"] = parentPid.ToString(),
                    ["parentName"] = parentName ?? "(unknown)",
                    ["parentPath"] = parentPath ?? "(unknown)"
                }
            };

            _eventBus.Publish(result);
        }
        catch (Exception ex)
        {
            Log.Error($"ProcessStartWatcher: async processing failed for {processName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Try to read the command line and parent info. Retries once after 200ms if process exited fast (cmd /c cycle).
    /// </summary>
    private static (string? CommandLine, string? ParentName, string? ParentPath) CaptureCommandLine(int pid, int parentPid)
    {
        // Parent name and path are read once, while the command line gets one extra try.
        string? cmd = null;
        string? parentName = null;
        string? parentPath = null;

        cmd = QueryProcessCommandLine(pid);
        (parentName, parentPath) = QueryProcessInfo(parentPid);

        // When the command line is still null after the retry, AnalyzeCommand sees an empty string
        // and every analyzer returns 0, so no event is raised.
        if (cmd != null) return (cmd, parentName, parentPath);

        // Retry once for fast-exit spawns
        Thread.Sleep(200);
        cmd = QueryProcessCommandLine(pid);
        return (cmd, parentName, parentPath);
    }

    /// <summary>
    /// Returns the first matching row, or null when the process is gone, the value is empty, or WMI
    /// throws.
    /// </summary>
    private static string? QueryProcessCommandLine(int pid)
    {
        try
        {
            // The ID is an int, so the query text holds only digits.
            var query = $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}";
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var obj in searcher.Get())
                return obj["CommandLine"]?.ToString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Same lookup pattern as QueryProcessCommandLine; both values are null when nothing is found
    /// or the query fails.
    /// </summary>
    private static (string? Name, string? Path) QueryProcessInfo(int pid)
    {
        try
        {
            var query = $"SELECT Name, ExecutablePath FROM Win32_Process WHERE ProcessId = {pid}";
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var obj in searcher.Get())
                return (obj["Name"]?.ToString(), obj["ExecutablePath"]?.ToString());
        }
        catch { }
        return (null, null);
    }

    /// <summary>
    /// Analyze command line for shadow copy deletion / recovery disabling intent.
    /// Returns (score, eventType). Score 0 = not suspicious.
    /// </summary>
    private static (int Score, string EventType) AnalyzeCommand(string processName, string? commandLine)
    {
        // Lower-casing lets every analyzer match with plain Contains; a null command line becomes
        // empty and scores 0.
        var cmd = commandLine?.ToLowerInvariant() ?? "";
        var proc = processName.ToLowerInvariant();

        switch (proc)
        {
            case "vssadmin.exe":
                return AnalyzeVssAdmin(cmd);
            case "wmic.exe":
                return AnalyzeWmic(cmd);
            case "bcdedit.exe":
                return AnalyzeBcdedit(cmd);
            case "wbadmin.exe":
                return AnalyzeWbadmin(cmd);
            case "reagentc.exe":
                return AnalyzeReagentc(cmd);
            // Both names share the same service-stop checks.
            case "net1.exe" or "net.exe":
                return AnalyzeNet(cmd);
            case "sc.exe":
                return AnalyzeSc(cmd);
        }

        return (0, "");
    }

    private static (int, string) AnalyzeVssAdmin(string cmd)
    {
        // Both words must appear; "/all" and "/quiet" each add one point on top of 2, giving a
        // range of 2 to 4.
        if (!cmd.Contains("delete") || !cmd.Contains("shadow")) return (0, "");
        var score = 2;
        if (cmd.Contains("/all")) score += 1;
        if (cmd.Contains("/quiet")) score += 1;
        return (score, "vss_delete_command");
    }

    private static (int, string) AnalyzeWmic(string cmd)
    {
        if (cmd.Contains("shadowcopy") && cmd.Contains("delete"))
            return (4, "vss_delete_command"); // ransomware-favorite
        return (0, "");
    }

    private static (int, string) AnalyzeBcdedit(string cmd)
    {
        // Checks run in order and the first hit wins, so a command matching several rules gets the
        // earliest score.
        if (cmd.Contains("recoveryenabled") && cmd.Contains("no")) return (3, "recovery_disabled");
        if (cmd.Contains("bootstatuspolicy") && cmd.Contains("ignoreallfailures")) return (2, "recovery_disabled");
        if (cmd.Contains("safeboot") && cmd.Contains("minimal")) return (3, "recovery_disabled");
        return (0, "");
    }

    private static (int, string) AnalyzeWbadmin(string cmd)
    {
        // A command mentioning both catalog and systemstatebackup scores 3, because the catalog
        // rule is checked first.
        if (cmd.Contains("delete") && cmd.Contains("catalog")) return (3, "vss_delete_command");
        if (cmd.Contains("delete") && cmd.Contains("systemstatebackup")) return (2, "vss_delete_command");
        return (0, "");
    }

    private static (int, string) AnalyzeReagentc(string cmd)
    {
        if (cmd.Contains("/disable")) return (3, "recovery_disabled");
        return (0, "");
    }

    private static (int, string) AnalyzeNet(string cmd)
    {
        // Matches are substring checks on the lowercased text, so "vss" is found anywhere in the
        // command.
        if (cmd.Contains("stop") && cmd.Contains("vss")) return (4, "critical_service_stopped");
        if (cmd.Contains("stop") && cmd.Contains("swprv")) return (3, "critical_service_stopped");
        if (cmd.Contains("stop") && cmd.Contains("wbengine")) return (3, "critical_service_stopped");
        return (0, "");
    }

    private static (int, string) AnalyzeSc(string cmd)
    {
        // sc config <service> start= disabled
        var netResult = AnalyzeNet(cmd);
        // Stop-style commands reuse the net rules first, so "sc stop vss" scores 4 before the
        // config check is reached.
        if (netResult.Item1 > 0) return netResult;
        if (cmd.Contains("config") && cmd.Contains("disabled"))
        {
            // Check if target is a critical service
            if (cmd.Contains("vss") || cmd.Contains("swprv") || cmd.Contains("wbengine"))
                return (3, "critical_service_stopped");
        }
        return (0, "");
    }

    /// <summary>
    /// Scoring relative to parent process path.
    /// system32 parent = negative score, user_temp/appdata parent = high score.
    /// </summary>
    private static int ScoreParent(string? parentPath)
    {
        // A null path means the parent lookup failed or the parent had exited.
        if (parentPath == null) return 1; // unknown parent = mildly suspicious
        var path = parentPath.ToLowerInvariant();
        if (path.StartsWith(@"c:\windows\system32\")) return -3;
        if (path.StartsWith(@"c:\windows\installer\")) return -2;
        if (path.StartsWith(@"c:\program files\")) return -1;
        if (path.StartsWith(@"c:\program files (x86)\")) return -1;
        if (path.Contains(@"\appdata\local\temp\")) return 3;
        if (path.Contains(@"\appdata\roaming\")) return 2;
        if (path.Contains(@"\downloads\")) return 2;
        return 1; // other = slightly suspicious
    }

    public void Stop()
    {
        // Swapping the field to null first means only one concurrent caller gets the watcher to
        // stop and dispose.
        var watcher = Interlocked.Exchange(ref _watcher, null);
        if (watcher == null) return;
        try { watcher.Stop(); watcher.Dispose(); }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop so event handlers and queued tasks that run during shutdown return at
        // their first check.
        _disposed = true;
        Stop();
    }
}
