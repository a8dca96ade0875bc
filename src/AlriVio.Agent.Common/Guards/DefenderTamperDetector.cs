/*
 * Detects attempts to weaken Windows Defender through two independent layers and publishes each
 * finding as a GuardEvent on the shared bus. A WMI process-start watcher keeps only starts whose
 * name is in a fixed set, then on a pool thread fetches the command line, scores it with
 * AnalyzeCommand and picks a PID with AttributePid. A state layer reads baselines for real-time
 * monitoring, the TamperProtection value and the AMSI provider count, and every 30 seconds emits
 * PID-less events on unfavourable changes. A Security log watcher adds an event for each record
 * with ID 1102. Dispose sets a flag that every callback checks first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Common.Collectors;

namespace AlriVio.Agent.Common.Guards
{
    public sealed class DefenderTamperDetector : IDisposable
    {
        private static readonly Logger Log = Logger.Instance;
        /// <summary>
        /// Only process starts whose name is in this set, compared case-insensitively, reach a
        /// command-line lookup; all other starts are dropped in OnProcStart before any WMI query.
        /// </summary>
        private static readonly HashSet<string> WatchedShells = new(StringComparer.OrdinalIgnoreCase)
        { "powershell.exe", "pwsh.exe", "wevtutil.exe", "reg.exe", "cmd.exe" };

        private readonly GuardEventBus _eventBus;
        /// <summary>
        /// Excluded both as the started process and as its parent; with the default of 0 the check
        /// still runs but only matches events reporting PID 0.
        /// </summary>
        private readonly int _ownPid;
        private ManagementEventWatcher? _procWatcher;
        private volatile bool _disposed;

        private Timer? _rtpTimer;
        private EventLogWatcher? _secLogWatcher;
        /// <summary>
        /// Last observed value of each polled signal; null means the read failed or the value was
        /// absent, and a null baseline suppresses that signal's alert until a later poll fills it.
        /// </summary>
        private bool? _rtpDisabledBaseline;
        private bool? _tamperOnBaseline;
        private int? _amsiProviderBaseline;

        public DefenderTamperDetector(GuardEventBus eventBus, int ownPid = 0)
        {
            _eventBus = eventBus;
            _ownPid = ownPid;
        }

        /// <summary>
        /// The command-line watcher starts first and the state layer second; each catches and logs
        /// its own failure, so either can run without the other.
        /// </summary>
        public void Start()
        {
            StartCommandLineWatcher();
            StartStateLayer();
        }

        private void StartStateLayer()
        {
            try
            {
                // Baseline RTP + TP + AMSI vor dem ersten Poll.
                _rtpDisabledBaseline = WindowsDefenderCollector.GetRealtimeState()?.DisableRealtimeMonitoring;
                _tamperOnBaseline = ReadTamperOn();
                _amsiProviderBaseline = ReadAmsiProviderCount();

                // The first poll runs 30 seconds after start because the baselines were just read,
                // so an alert needs a change after Start, not a state that already existed.
                _rtpTimer = new Timer(_ => PollRtp(), null,
                    TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
                Log.Agent($"DefenderTamperDetector: state layer started (RTP poll + AMSI baseline)");
            }
            catch (Exception ex) { Log.Error("DefenderTamperDetector: state layer init failed: " + ex.Message); }

            try
            {
                // The XPath filter restricts the watcher to Security log records with EventID
                // 1102; if opening the log fails, the catch below logs it and only this watcher is
                // lost.
                var q = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=1102)]]");
                _secLogWatcher = new EventLogWatcher(q);
                _secLogWatcher.EventRecordWritten += (_, _) =>
                {
                    // Security-1102 lässt sich keinem PID zuordnen → System-Level ohne PID.
                    EmitSystem("defender_event_log_cleared", 6);
                };
                _secLogWatcher.Enabled = true;
                Log.Agent("DefenderTamperDetector: Security-1102 watcher started");
            }
            catch (Exception ex) { Log.Error("DefenderTamper: 1102 watcher failed (Security-log read?): " + ex.Message); }
        }

        /// <summary>
        /// Compares each signal with its baseline and then moves the baseline forward, so one
        /// transition alerts once: real-time disabled false→true emits defender_rtp_off on that
        /// poll, and the next poll sees baseline true and stays silent until it goes back to false
        /// and off again.
        /// </summary>
        private void PollRtp()
        {
            // Ein Timer-Callback kann nach Dispose noch feuern.
            if (_disposed) return;
            try
            {
                var rtp = WindowsDefenderCollector.GetRealtimeState();
                // Per Richtlinie (GPO/MDM) abgeschaltet: nur loggen.
                if (rtp != null && _rtpDisabledBaseline == false && rtp.DisableRealtimeMonitoring)
                {
                    // When the collector reports the setting as policy managed, the off transition
                    // is only logged and nothing is published, but the baseline below still
                    // advances.
                    if (rtp.PolicyManaged) Log.Agent("DefenderTamper: RTP off via managed policy (GPO/MDM) — log-only");
                    else EmitSystem("defender_rtp_off", 4);
                }
                if (rtp != null) _rtpDisabledBaseline = rtp.DisableRealtimeMonitoring;

                var tpOn = ReadTamperOn();
                // Only a true→false step alerts; a null read neither alerts nor overwrites the
                // baseline, so a later false read after a failed one still compares against the
                // last true.
                if (_tamperOnBaseline == true && tpOn == false) EmitSystem("defender_tamper_off", 4);
                if (tpOn.HasValue) _tamperOnBaseline = tpOn;

                var amsiCount = ReadAmsiProviderCount();
                // A drop in the number of provider subkeys, for example 2 at baseline then 1,
                // raises defender_amsi_bypass with score 4; a rise only updates the baseline.
                if (_amsiProviderBaseline is int baseProv && amsiCount is int curProv && curProv < baseProv)
                    EmitSystem("defender_amsi_bypass", 4);
                if (amsiCount.HasValue) _amsiProviderBaseline = amsiCount;
            }
            catch (Exception ex) { Log.Error($"DefenderTamperDetector: PollRtp failed: {ex.Message}"); }
        }

        // System-level tamper (kein PID): Alert + SYSTEM-Eskalation. Disposed-Guard am Anfang, da ein
        // in-flight Timer-Callback nach Dispose noch hier ankommen kann.
        private void EmitSystem(string eventType, int baseScore)
        {
            if (_disposed) return;
            Log.Agent($"DefenderTamper: SYSTEM {eventType} score={baseScore} (no PID)");
            // SystemAttributed marks the event as having no PID; Pid and ProcessName are not set
            // here.
            _eventBus.Publish(new GuardEvent { Source = "defender", EventType = eventType, BaseScore = baseScore, SystemAttributed = true });
        }

        /// <summary>
        /// Returns true only when TamperProtection is an integer equal to 5, false for any other
        /// integer, and null when the key or value is missing, is not an int, or the read throws.
        /// </summary>
        private static bool? ReadTamperOn()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Features");
                var v = k?.GetValue("TamperProtection");
                if (v is int i) return i == 5;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Counts the subkeys under the AMSI Providers key; null when the key is absent or opening
        /// it throws, which PollRtp treats as no reading rather than as zero providers.
        /// </summary>
        private static int? ReadAmsiProviderCount()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\AMSI\Providers");
                return k?.GetSubKeyNames().Length;
            }
            catch { }
            return null;
        }

        /// <summary>Pure, testbare Command-Line-Analyse.</summary>
        /// <returns>(baseScore, eventType) oder (0,"") wenn unauffällig.</returns>
        internal static (int Score, string Type) AnalyzeCommand(string processName, string? commandLine)
        {
            // Both strings are lowered once, so every later check is a case-insensitive substring
            // match; a null or empty command line scores nothing.
            var cmd = (commandLine ?? "").ToLowerInvariant();
            var proc = processName.ToLowerInvariant();
            if (cmd.Length == 0) return (0, "");

            // wevtutil: "cl" nur als eigenständiger Token.
            if ((proc == "wevtutil.exe" && (cmd.Contains(" cl ") || cmd.EndsWith(" cl") || cmd.Contains("clear-log")))
                || cmd.Contains("clear-eventlog") || cmd.Contains("remove-eventlog"))
                return (6, "defender_event_log_cleared");

            // Needs both the AMSI providers path and a write-style verb in the same command line;
            // merely reading that path does not match.
            if (cmd.Contains(@"\amsi\providers") && (cmd.Contains("reg add") || cmd.Contains("reg delete")
                || cmd.Contains("set-itemproperty") || cmd.Contains("new-item") || cmd.Contains("remove-item")))
                return (4, "defender_amsi_bypass");

            if (cmd.Contains("set-mppreference"))
            {
                // Tamper protection is checked before the real-time switches, so a command setting
                // both is reported as defender_tamper_off.
                if (cmd.Contains("disabletamperprotection")) return (4, "defender_tamper_off");
                if (cmd.Contains("disablerealtimemonitoring") || cmd.Contains("disablebehaviormonitoring")
                    || cmd.Contains("disableioavprotection") || cmd.Contains("disablescriptscanning")
                    || cmd.Contains("disableblockatfirstseen") || cmd.Contains("disableintrusionpreventionsystem"))
                    return (4, "defender_rtp_off");
            }
            // The -exclusion substring covers every parameter name starting with it, whatever
            // value follows.
            if (cmd.Contains("add-mppreference") && cmd.Contains("-exclusion"))
                return (4, "defender_exclusion_added");

            return (0, "");
        }

        /// <summary>Pure, testbare PID-Attribution: wevtutil/reg direkt unter cmd/powershell/pwsh → Parent-PID,
        /// sonst der eigene PID.</summary>
        internal static int AttributePid(string processName, int pid, int parentPid, string? parentName)
        {
            // Example: reg.exe at PID 300 whose parent is cmd.exe at PID 120 is attributed to 120;
            // the same reg.exe under explorer.exe, or a powershell.exe under any parent, keeps
            // 300. A null parent name counts as no shell.
            var proc = processName.ToLowerInvariant();
            var parent = (parentName ?? "").ToLowerInvariant();
            bool childUtil = proc is "wevtutil.exe" or "reg.exe";
            bool shellParent = parent is "powershell.exe" or "pwsh.exe" or "cmd.exe";
            return childUtil && shellParent ? parentPid : pid;
        }

        private void StartCommandLineWatcher()
        {
            try
            {
                // The handler reads only ProcessName, ProcessID and ParentProcessID from each
                // event; the command line is fetched afterwards from Win32_Process.
                var query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
                _procWatcher = new ManagementEventWatcher(query);
                _procWatcher.EventArrived += OnProcStart;
                _procWatcher.Start();
                Log.Agent("DefenderTamperDetector: WMI command-line watcher started");
            }
            catch (Exception ex) { Log.Error("DefenderTamperDetector: WMI start failed: " + ex.Message); _procWatcher = null; }
        }

        private void OnProcStart(object sender, EventArrivedEventArgs e)
        {
            if (_disposed) return;
            try
            {
                var processName = e.NewEvent["ProcessName"]?.ToString();
                // Starts not in WatchedShells return after one set lookup, before any PID
                // conversion or task is queued.
                if (processName == null || !WatchedShells.Contains(processName)) return;
                var pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
                var parentPid = Convert.ToInt32(e.NewEvent["ParentProcessID"]);
                // Starts of the own process or its direct children are skipped here; deeper
                // descendants are not, and HandleStart checks the attributed PID again.
                if (pid == _ownPid || parentPid == _ownPid) return;
                // WMI-Callback-Thread nicht blockieren.
                _ = Task.Run(() => HandleStart(processName, pid, parentPid));
            }
            catch (Exception ex) { Log.Error("DefenderTamperDetector: event handler failed: " + ex.Message); }
        }

        private void HandleStart(string processName, int pid, int parentPid)
        {
            if (_disposed) return;
            try
            {
                var cmdLine = QueryProcessCommandLine(pid);
                // One retry after 200 ms covers a lookup that finds nothing right after the start
                // event; if both fail, AnalyzeCommand receives null and scores 0, so nothing is
                // published.
                if (cmdLine == null) { Thread.Sleep(200); cmdLine = QueryProcessCommandLine(pid); }
                var (score, type) = AnalyzeCommand(processName, cmdLine);
                if (score <= 0) return;

                // The parent is looked up only after a positive score; if it has already exited,
                // its name is null and the event keeps the child's own PID.
                var (parentName, _) = QueryProcessInfo(parentPid);
                var effectivePid = AttributePid(processName, pid, parentPid, parentName);
                if (effectivePid == _ownPid) return; // eigener Prozess

                Log.Agent($"DefenderTamperDetector: tamper detected — proc={processName} pid={pid} " +
                          $"attributed={effectivePid} type={type} score={score}");
                // origPid keeps the started process's PID when Pid was moved to the parent, and
                // commandLine carries the text that matched.
                var ge = new GuardEvent
                {
                    Source = "defender",
                    EventType = type,
                    Pid = effectivePid,
                    ProcessName = processName,
                    BaseScore = score,
                    Metadata = new Dictionary<string, string>
                    {
                        ["commandLine"] = cmdLine ?? "(unavailable)",
                        ["origPid"] = pid.ToString()
                    }
                };
                _eventBus.Publish(ge);
            }
            catch (Exception ex) { Log.Error($"DefenderTamperDetector: async processing failed for {processName}: {ex.Message}"); }
        }

        /// <summary>
        /// Returns the first row's CommandLine, or null when no process has that PID, the value is
        /// absent, or WMI throws; pid is an int, so the interpolated WHERE clause holds only digits
        /// and an optional minus sign.
        /// </summary>
        private static string? QueryProcessCommandLine(int pid)
        {
            try
            {
                using var query = new ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
                using var r = query.Get();
                foreach (ManagementBaseObject p in r)
                    return p["CommandLine"]?.ToString();
            }
            catch { }
            return null;
        }

        private static (string? Name, string? Path) QueryProcessInfo(int pid)
        {
            try
            {
                using var query = new ManagementObjectSearcher(
                    $"SELECT Name, ExecutablePath FROM Win32_Process WHERE ProcessId = {pid}");
                using var r = query.Get();
                foreach (ManagementBaseObject p in r)
                    return (p["Name"]?.ToString(), p["ExecutablePath"]?.ToString());
            }
            catch { }
            return (null, null);
        }

        /// <summary>
        /// Interlocked.Exchange hands the WMI watcher to only one caller, so concurrent Stop calls
        /// cannot stop and dispose it twice; the timer and log watcher are released after it.
        /// </summary>
        public void Stop()
        {
            var w = Interlocked.Exchange(ref _procWatcher, null);
            if (w != null)
            {
                try { w.Stop(); w.Dispose(); } catch { }
            }
            _rtpTimer?.Dispose();
            _rtpTimer = null;
            if (_secLogWatcher != null)
            {
                try { _secLogWatcher.Enabled = false; _secLogWatcher.Dispose(); } catch { }
                _secLogWatcher = null;
            }
        }

        public void Dispose()
        {
            // The flag is set before Stop so timer, WMI and pooled callbacks arriving during or
            // after teardown return at their first check.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
