using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Common.Managers;

// ------------------------------------------------------------------
// Pure helpers taken out of ProcessOpHandler so that they can be tested
// without a live WMI query.
// ------------------------------------------------------------------

public static class ProcessOps {
    /// <summary>
    /// Turns a raw CPU percentage, summed over all cores, into a 0-100 value
    /// by dividing it by <paramref name="coreCount"/>. The result is rounded
    /// to one decimal place. When <paramref name="coreCount"/> &lt;= 0, the
    /// raw value is only rounded.
    /// </summary>
    public static double NormalizeCpu(double rawPercent, int coreCount) {
        // Guards the division: a zero or negative core count would give infinity or a flipped
        // sign.
        if (coreCount <= 0) return Math.Round(rawPercent, 1);
        // Example: a raw 250 on 8 cores gives 31.25, rounded to 31.3 (banker's rounding by default
        // for midpoints).
        return Math.Round(rawPercent / coreCount, 1);
    }

    /// <summary>
    /// Validates a process priority string. It must exactly match (case-sensitive)
    /// one of the six Windows priority class names. No trimming, no case
    /// folding, no aliases. Any other value must be rejected by the caller.
    /// `normalized` is empty unless this returns true.
    /// </summary>
    public static bool TryParsePriority(string? p, out string normalized) {
        // Case-sensitive on purpose: "high" or " High" fail, so SetPriority's error message lists
        // the only accepted spellings.
        if (p is "Idle" or "BelowNormal" or "Normal" or "AboveNormal" or "High" or "RealTime") {
            normalized = p;
            return true;
        }
        normalized = string.Empty;
        return false;
    }
}

// ------------------------------------------------------------------
// Process operations. Four operations: list, query, kill, set_priority.
// ------------------------------------------------------------------
internal sealed record ProcessDto(int pid, string name, double cpuPercent, long workingSet,
                                  int threads, string? startTime, string? path);

public sealed class ProcessOpHandler : ICommandHandler
{
    private readonly Logger _log;
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { "process.read", "process.control" };

    public ProcessOpHandler(Logger log) { _log = log; }

    public Alrivio.Agent.V1.CommandEnvelope.CommandOneofCase Case => Alrivio.Agent.V1.CommandEnvelope.CommandOneofCase.ProcessOp;

    public Task<HandlerOutcome> HandleAsync(Alrivio.Agent.V1.CommandEnvelope envelope, CancellationToken ct) {
        var req = envelope.ProcessOp;
        var op = req.Op ?? string.Empty;
        _log.Agent($"[Process] op={op}");
        // Bad or missing args fail before any op runs, including an unknown op.
        if (!JsonArgs.TryParse(req.ArgsJson, out var args)) {
            return Task.FromResult(HandlerOutcome.Fail("INVALID_ARGS", "args_json is missing or not a JSON object", retryable: false));
        }
        try {
            var outcome = op switch {
                "list"           => ListProcesses(args),
                "query"          => QueryProcess(args),
                "kill"           => KillProcess(args),
                "set_priority"   => SetPriority(args),
                _                => HandlerOutcome.Fail("INVALID_ARGS", $"Unknown op '{op}'", retryable: false),
            };
            return Task.FromResult(outcome);
        } catch (ArgumentException ex) {
            // GetProcessById throws ArgumentException for an unknown PID, and
            // InvalidOperationException covers a process that exited mid-operation; both map to
            // PROCESS_NOT_FOUND.
            return Task.FromResult(HandlerOutcome.Fail("PROCESS_NOT_FOUND", ex.Message, retryable: false));
        } catch (InvalidOperationException ex) {
            return Task.FromResult(HandlerOutcome.Fail("PROCESS_NOT_FOUND", ex.Message, retryable: false));
        } catch (Win32Exception ex) {
            // Win32Exception is raised when the agent lacks rights to kill or reprioritise the
            // target.
            return Task.FromResult(HandlerOutcome.Fail("ACCESS_DENIED", ex.Message, retryable: false));
        } catch (ManagementException ex) {
            return Task.FromResult(HandlerOutcome.Fail("PROCESS_ERROR", ex.Message, retryable: false));
        } catch (Exception ex) {
            _log.Warning($"[Process] op={op} unexpected error: {ex.Message}");
            return Task.FromResult(HandlerOutcome.Fail("PROCESS_ERROR", ex.Message, retryable: false));
        }
    }

    private HandlerOutcome ListProcesses(JsonElement args) {
        // One query to the Win32_PerfFormattedData_PerfProc_Process WMI class
        // returns the per-process CPU percentage for the whole process table.
        // PercentProcessorTime is a total over all cores, so it is divided by
        // the logical processor count. If WMI is unavailable, every row falls
        // back to 0% and the `list` op still succeeds.
        int coreCount = Environment.ProcessorCount;
        // Keyed by PID; a repeated PID in the WMI rows keeps the last row seen.
        var cpuByPid = new Dictionary<int, (double cpu, int threads)>();
        try {
            using var cpuSearcher = new ManagementObjectSearcher(
                "SELECT IDProcess, PercentProcessorTime, ThreadCount FROM Win32_PerfFormattedData_PerfProc_Process WHERE IDProcess <> 0");
            foreach (ManagementObject m in cpuSearcher.Get()) {
                using (m) {
                    // WMI returns IDProcess as uint; a row without one cannot be matched to a
                    // process and is skipped.
                    if (m["IDProcess"] is not uint idprocessU) continue;
                    int idprocess = (int)idprocessU;
                    // PercentProcessorTime is a uint64 in WMI; any other type counts as 0 rather
                    // than failing the list.
                    double rawPercent = m["PercentProcessorTime"] is ulong pu ? pu : 0;
                    uint threadCountU = m["ThreadCount"] is uint tu ? tu : 0u;
                    int threadCount = (int)threadCountU;
                    cpuByPid[idprocess] = (ProcessOps.NormalizeCpu(rawPercent, coreCount), threadCount);
                }
            }
        } catch (ManagementException) {
            // WMI unavailable; every row below keeps its 0.0 cpuPercent default.
        }

        var list = new List<ProcessDto>();
        foreach (var p in Process.GetProcesses()) {
            using (p) {
                try {
                    string? startTime = null;
                    string? path = null;
                    // StartTime and MainModule throw for protected or system processes; those
                    // fields stay null and are left out of the JSON.
                    try { startTime = p.StartTime.ToUniversalTime().ToString("o"); } catch { }
                    try { path = p.MainModule?.FileName; } catch { }

                    // WMI has no row for the system Idle process (IDProcess 0 is
                    // filtered out of the query above). It can also miss a process
                    // that just started or just exited. In both cases the row stays,
                    // with 0 cpuPercent and 0 threads.
                    (double cpu, int threads) = cpuByPid.TryGetValue(p.Id, out var v) ? v : (0.0, 0);

                    list.Add(new ProcessDto(p.Id, p.ProcessName, cpu, p.WorkingSet64, threads,
                                            startTime: startTime, path: path));
                } catch {
                    // A process can disappear between enumeration and read; skip it.
                }
            }
        }
        // coreCount is sent with the items so the receiver knows the divisor behind each
        // cpuPercent.
        var payload = JsonSerializer.Serialize(new { items = list, coreCount }, JsonOpts);
        return HandlerOutcome.OkWithResult(payload);
    }

    private HandlerOutcome QueryProcess(JsonElement args) {
        int pid = JsonArgs.GetInt(args, "pid", -1);
        // -1 is the default for a missing or unparsable pid, so this also rejects an absent pid.
        if (pid < 0) return HandlerOutcome.Fail("INVALID_ARGS", "query requires a non-negative 'pid'", retryable: false);

        Process proc;
        try { proc = Process.GetProcessById(pid); }
        catch (ArgumentException) { return HandlerOutcome.Fail("PROCESS_NOT_FOUND", $"No process with PID {pid}", retryable: false); }

        using (proc) {
            // Pull commandLine + parent PID + creation date + owner from WMI.
            string? path = null, commandLine = null, startTime = null, user = null;
            int? parentPid = null;
            try {
                // pid is an int checked non-negative above, so interpolating it cannot add
                // anything but digits to the query.
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT ExecutablePath, CommandLine, ParentProcessId, CreationDate " +
                    $"FROM Win32_Process WHERE ProcessId = {pid}");
                foreach (ManagementObject m in searcher.Get()) {
                    using (m) {
                        path = m["ExecutablePath"]?.ToString();
                        commandLine = m["CommandLine"]?.ToString();
                        object? ppid = m["ParentProcessId"];
                        if (ppid is uint v) parentPid = (int)v;
                        string? cd = m["CreationDate"] as string;
                        if (cd is not null && cd.Length > 0) {
                            try { startTime = ManagementDateTimeConverter.ToDateTime(cd).ToUniversalTime().ToString("o"); }
                            catch { }
                        }
                        // Owner via InvokeMethod("GetOwner")
                        try {
                            // GetOwner can fail for processes the agent cannot open; user then
                            // stays null and the rest of the reply still goes out.
                            using var outParams = m.InvokeMethod("GetOwner", null, null);
                            if (outParams is not null) {
                                string? u = outParams["User"]?.ToString();
                                string? d = outParams["Domain"]?.ToString();
                                // Example: Domain "HOST" and User "svc" give "HOST\svc"; with no
                                // domain only "svc".
                                if (!string.IsNullOrEmpty(u)) user = string.IsNullOrEmpty(d) ? u : $"{d}\\{u}";
                            }
                        } catch { }
                        // A PID matches at most one live process, so only the first row is read.
                        break;
                    }
                }
            } catch (ManagementException) { }

            // Description, vendor and version come from the executable's
            // version resource.
            string? description = null;
            string? vendor = null;
            string? productVersion = null;
            // Version info needs the WMI path; when WMI gave none, description, vendor and version
            // stay null.
            if (path is not null && path.Length > 0) {
                try {
                    var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    description = string.IsNullOrEmpty(fvi.FileDescription) ? null : fvi.FileDescription;
                    vendor = string.IsNullOrEmpty(fvi.CompanyName) ? null : fvi.CompanyName;
                    productVersion = string.IsNullOrEmpty(fvi.FileVersion) ? null : fvi.FileVersion;
                } catch { }
            }

            long ws = 0;
            int threads = 0;
            string? priority = null;
            string? startedAt = null;
            // Each property is read on its own so one access failure does not lose the others.
            try { ws = proc.WorkingSet64; } catch { }
            try { threads = proc.Threads.Count; } catch { }
            try { priority = proc.PriorityClass.ToString(); } catch { }
            try { startedAt = proc.StartTime.ToUniversalTime().ToString("o"); } catch { }

            var payload = JsonSerializer.Serialize(new {
                pid, name = proc.ProcessName,
                memBytes = ws, threads, priority,
                startedAt, path, commandLine, parentPid,
                startTime, user,
                description, vendor, version = productVersion,
            }, JsonOpts);
            return HandlerOutcome.OkWithResult(payload);
        }
    }

    private static HandlerOutcome KillProcess(JsonElement args) {
        int pid = JsonArgs.GetInt(args, "pid", -1);
        if (pid < 0) return HandlerOutcome.Fail("INVALID_ARGS", "kill requires a non-negative 'pid'", retryable: false);
        bool killTree = JsonArgs.GetBool(args, "tree", false);
        // Exceptions here, such as an unknown PID or access denied, are mapped to error codes by
        // HandleAsync.
        using var p = Process.GetProcessById(pid);
        // With tree true the process's descendants are killed too.
        p.Kill(killTree);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    private static HandlerOutcome SetPriority(JsonElement args) {
        int pid = JsonArgs.GetInt(args, "pid", -1);
        if (pid < 0) return HandlerOutcome.Fail("INVALID_ARGS", "set_priority requires a non-negative 'pid'", retryable: false);
        string? priority = JsonArgs.GetString(args, "priority");
        if (!Managers.ProcessOps.TryParsePriority(priority, out var normalized))
            return HandlerOutcome.Fail("INVALID_ARGS",
                $"Invalid priority '{priority}'. Valid values: Idle, BelowNormal, Normal, AboveNormal, High, RealTime",
                retryable: false);
        using var p = Process.GetProcessById(pid);
        // Setting RealTime without the needed privilege may be silently lowered by Windows rather
        // than fail.
        p.PriorityClass = MapPriority(normalized);
        return HandlerOutcome.OkWithResult("{\"ok\":true}");
    }

    private static ProcessPriorityClass MapPriority(string normalized) => normalized switch {
        "Idle"        => ProcessPriorityClass.Idle,
        "BelowNormal" => ProcessPriorityClass.BelowNormal,
        "Normal"      => ProcessPriorityClass.Normal,
        "AboveNormal" => ProcessPriorityClass.AboveNormal,
        "High"        => ProcessPriorityClass.High,
        "RealTime"    => ProcessPriorityClass.RealTime,
        // Unreachable through the only caller (SetPriority()), which checks the
        // value with ProcessOps.TryParsePriority first. Falls back to Normal
        // instead of throwing.
        _             => ProcessPriorityClass.Normal,
    };

    /// <summary>
    /// Null fields are left out of the JSON instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
