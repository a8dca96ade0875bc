/*
 * Runs Windows update patching for the agent as a small state machine guarded by one lock. A scan
 * reports available updates to the UI and the platform. An install rescans, filters the results by
 * the current policy, and installs KBs one at a time, then makes a reboot decision when a KB
 * leaves a restart pending. Chain progress is written to a state file after each KB, so after a
 * restart Start reloads it and the first ApplyPolicy call resumes the remaining KBs. Reboots are
 * one-shot timers armed from the reboot policy, a deferral, a persisted schedule or a
 * maintenance-window end, and each ends in ExecuteReboot. A 60-second timer started by Start
 * launches installs while the policy window is open and the manager is Idle.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using AlriVio.Agent.Common.Collectors;
using AlriVio.Agent.Common.Ipc;
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Manages the full patch lifecycle on the agent side:
/// scan → policy filter → approval → install chain → reboot decision → verify.
/// Publishes events via OnSendIpc to forward to tray/desktop.
/// </summary>
public sealed class PatchManager : IDisposable
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>
    /// Phases of the chain. TriggerScan, TriggerInstall and TriggerUninstall start only from Idle
    /// or WaitApproval, while CheckMaintenanceWindow and the resume in ApplyPolicy start only from
    /// Idle. GetStatus reports the phase name in lowercase.
    /// </summary>
    private enum PatchState
    {
        Idle,
        Scanning,
        PolicyFilter,
        WaitApproval,
        PreInstallHooks,
        Installing,
        PostInstall,
        RebootDecision
    }

    private readonly ApiClient _api;
    private string? _agentId;
    private string? _accessToken;
    /// <summary>
    /// This enabled default stays in effect until ApplyPolicy replaces it with a non-null
    /// deserialized policy. The crash resume waits for that call so it never runs on this default.
    /// </summary>
    private PatchPolicyConfig _policy = new() { Enabled = true };
    /// <summary>
    /// _state is written under _lock but read without it in several guards; volatile keeps those
    /// reads current.
    /// </summary>
    private volatile PatchState _state = PatchState.Idle;
    /// <summary>
    /// Set by CancelInstall or Dispose, and polled only between KBs.
    /// </summary>
    private volatile bool _cancelRequested;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so at most one ResumeAfterReboot task runs at
    /// a time.
    /// </summary>
    private int _resumeRunning;
    /// <summary>
    /// Mirrors the state file. It is loaded in Start, replaced by each RunInstallChain, and set to
    /// null by ClearState.
    /// </summary>
    private PatchInstallState? _installState; // for crash resume
    private readonly object _lock = new();

    // Status fields
    private bool _wsusManaged;
    private DateTime? _lastScanAt;
    /// <summary>
    /// Comes from the last scan's PendingReboot, or is set to true when an installed or uninstalled
    /// KB reports a restart pending.
    /// </summary>
    private bool _rebootPending;
    /// <summary>
    /// The instant a reboot timer or force limit is armed for. DeferReboot uses it as a cap, and it
    /// is null under prompt_user without a ForceAfter.
    /// </summary>
    private DateTime? _rebootDeadline;
    private System.Threading.Timer? _maintenanceTimer;
    /// <summary>
    /// A single field holds the armed reboot timer; each new arming replaces the reference.
    /// </summary>
    private System.Threading.Timer? _rebootTimer;
    /// <summary>
    /// Together with _totalKbs and _completedKbs, this feeds the progress shown by GetStatus, for
    /// both install and uninstall runs.
    /// </summary>
    private string? _currentKb;
    private int _totalKbs;
    private int _completedKbs;

    /// <summary>
    /// Receives a message type string and a payload object. Nothing is sent when no handler is
    /// attached.
    /// </summary>
    public Action<string, object>? OnSendIpc { get; set; }
    /// <summary>
    /// Runs synchronously at the start of every install chain. Any exception it throws is logged
    /// and the chain continues.
    /// </summary>
    public Action? OnPrePatchBackup { get; set; }

    public PatchManager(ApiClient api)
    {
        _api = api;
    }

    // ── Lifecycle ──

    public void Start()
    {
        // Ensure patch state directory exists
        Directory.CreateDirectory(Constants.PatchStateDir);

        // Resume interrupted install chain
        _installState = LoadState();
        // Only a chain that stopped for a restart is resumed. A file saved mid-chain without
        // RebootPending is still loaded, but ApplyPolicy will not resume it.
        if (_installState != null && _installState.RebootPending)
        {
            Log.Agent("Patch install chain interrupted by reboot — will resume after first heartbeat");
        }

        // Resume a scheduled (deferred) reboot across an agent/service restart:
        // without this, the patch chain stalls and nothing else reboots.
        ResumeScheduledRebootIfAny();

        // Periodic maintenance window check (every 60s)
        _maintenanceTimer = new System.Threading.Timer(_ => CheckMaintenanceWindow(), null,
            TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

    }

    /// <summary>
    /// Reboot scheduling survives an agent/service restart. If an install chain is
    /// pending and its persisted RebootScheduledAt deadline is still in the future,
    /// re-arm the reboot timer for the remainder; if it has lapsed, reboot now unless the
    /// machine has already restarted since.
    /// </summary>
    private void ResumeScheduledRebootIfAny()
    {
        // Without a persisted chain, a schedule string, or a parseable schedule, nothing is armed
        // here and the chain waits for ApplyPolicy.
        if (_installState == null) return;
        if (string.IsNullOrEmpty(_installState.RebootScheduledAt)) return;
        if (!DateTime.TryParse(_installState.RebootScheduledAt, out var dt)) return;

        // TryParse can return a Local or Unspecified value, so it is converted to UTC before being
        // compared with UtcNow.
        var scheduled = dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
        var remaining = scheduled - DateTime.UtcNow;

        if (remaining <= TimeSpan.Zero)
        {
            // The machine has already restarted since the deadline, so the scheduled reboot
            // took place and the chain resumes through ApplyPolicy instead.
            var bootedAt = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            // Boot time is estimated as now minus the milliseconds since system start. Example:
            // with a deadline of 02:00, at 03:30 with TickCount64 equal to one hour, boot was at
            // 02:30, which is after the deadline.
            if (bootedAt > scheduled)
            {
                Log.Agent($"Scheduled reboot at {scheduled:o} already took place — awaiting chain resume");
                // Only the schedule is cleared. RebootPending stays set, so the next ApplyPolicy
                // still resumes the chain.
                _installState.RebootScheduledAt = string.Empty;
                SaveState(_installState);
                return;
            }
            Log.Agent($"Scheduled reboot deadline {scheduled:o} already passed — executing immediately");
            // Setting RebootDecision makes scans and installs refuse to start while the shutdown
            // is being issued.
            lock (_lock) { _state = PatchState.RebootDecision; }
            ExecuteReboot();
            return;
        }

        Log.Agent($"Resuming scheduled reboot at {scheduled:o} (in {remaining.TotalMinutes:F0} min)");
        _rebootDeadline = scheduled;
        lock (_lock) { _state = PatchState.RebootDecision; }
        // The due time is clamped to int.MaxValue milliseconds, about 24.8 days.
        var delayMs = (long)Math.Min(remaining.TotalMilliseconds, int.MaxValue);
        _rebootTimer = new System.Threading.Timer(_ => ExecuteReboot(), null, delayMs, Timeout.Infinite);
    }

    /// <summary>
    /// Until both values are set, every scan report and install event sent to the platform is
    /// skipped.
    /// </summary>
    public void SetIdentity(string agentId, string accessToken)
    {
        _agentId = agentId;
        _accessToken = accessToken;
    }

    /// <summary>
    /// Apply policy from AUTH_RESPONSE or PATCH_POLICY_UPDATE.
    /// </summary>
    public void ApplyPolicy(System.Text.Json.JsonElement policyJson)
    {
        try
        {
            // The policy is deserialized from the element's raw JSON text. If this throws or
            // yields null, the previous policy stays in effect.
            var policy = System.Text.Json.JsonSerializer.Deserialize<PatchPolicyConfig>(
                policyJson.GetRawText());
            if (policy != null) _policy = policy;
        }
        catch (Exception ex)
        {
            Log.Error("Patch policy deserialize failed: " + ex.Message);
        }

        // If interrupted install chain needs resume, trigger it now
        var state = _installState;
        // The resume waits for the first policy, so ApprovalMode, Reboot and Window reflect the
        // server's settings and not the built-in default. The Idle check stops a second resume
        // while a chain is running, and _resumeRunning while a resume is still scanning.
        // ApplyPolicy can be called more than once, so this fires each time until the state
        // changes.
        if (state is { RebootPending: true } && _state == PatchState.Idle
            && Interlocked.CompareExchange(ref _resumeRunning, 1, 0) == 0)
        {
            // Fire-and-forget. The finally block resets the flag even if the resume throws, so a
            // later ApplyPolicy can try again.
            _ = Task.Run(async () =>
            {
                try { await ResumeAfterReboot(); }
                finally { Interlocked.Exchange(ref _resumeRunning, 0); }
            });
        }
    }

    public void AddApprovedKbs(List<string> kbs)
    {
        // Adds KBs without duplicates. The lock is needed because FilterByPolicy and
        // CheckMaintenanceWindow read this list under the same lock. A later ApplyPolicy replaces
        // the whole policy, including this list.
        lock (_lock)
        {
            foreach (var kb in kbs)
                if (!_policy.ApprovedKbs.Contains(kb)) _policy.ApprovedKbs.Add(kb);
        }
    }



    // ── Scan ──

    public async Task TriggerScan()
    {
        // Scans run only from Idle or WaitApproval, so a scan never overlaps an install chain or a
        // pending reboot.
        if (_state != PatchState.Idle && _state != PatchState.WaitApproval)
        {
            Log.Agent("Patch scan skipped — install in progress");
            return;
        }

        lock (_lock) { _state = PatchState.Scanning; }

        try
        {
            // WSUS detection is refreshed on every scan, so GetStatus reflects the current
            // registry policy.
            DetectWsus();

            var report = WindowsUpdateCollector.ScanAvailableUpdates();
            _lastScanAt = DateTime.UtcNow;
            // The scan's view overwrites any reboot flag set earlier by an install.
            _rebootPending = report.PendingReboot;

            // Forward to UI
            OnSendIpc?.Invoke("PATCH_SCAN_RESULT", report);

            // Report to platform
            if (_agentId != null && _accessToken != null)
            {
                try { await _api.ReportPatchScan(_agentId, _accessToken, report); }
                catch (Exception ex) { Log.Error("Patch scan report failed: " + ex.Message); }
            }

            Log.Agent($"Patch scan complete: {report.Patches.Count} updates, pendingReboot={report.PendingReboot}");
        }
        catch (Exception ex)
        {
            Log.Error("Patch scan failed: " + ex.Message);
        }
        finally
        {
            // Only the Scanning state is reverted to Idle, so a state that another path set in the
            // meantime is kept.
            lock (_lock) { if (_state == PatchState.Scanning) _state = PatchState.Idle; }
        }
    }

    // ── Install ──

    public async Task TriggerInstall(List<string>? requestedKbs)
    {
        // The check and the transition happen under one lock, so of two concurrent callers only
        // one leaves Idle.
        lock (_lock)
        {
            if (_state != PatchState.Idle && _state != PatchState.WaitApproval)
            {
                Log.Agent($"Patch install rejected — state={_state}");
                return;
            }

            if (!_policy.Enabled)
            {
                Log.Agent("Patch install skipped — policy disabled");
                return;
            }

            _state = PatchState.Scanning; // briefly scan to get fresh list
        }

        try
        {
            var report = WindowsUpdateCollector.ScanAvailableUpdates();
            _lastScanAt = DateTime.UtcNow;

            // Apply policy filter
            var filtered = FilterByPolicy(report.Patches);

            // If specific KBs requested, intersect
            if (requestedKbs is { Count: > 0 })
            {
                // The intersection keeps the policy order and drops requested KBs that are not
                // offered or not allowed. Example: a request for KB1 and KB9, with KB1 and KB2
                // passing the filter, installs only KB1.
                filtered = filtered.Where(p => requestedKbs.Contains(p.Kb)).ToList();
            }

            if (filtered.Count == 0)
            {
                Log.Agent("Patch install — no approved KBs to install");
                lock (_lock) { _state = PatchState.Idle; }
                return;
            }

            var kbs = filtered.Select(p => p.Kb).ToList();
            // Any non-null list, even an empty one that installs the whole filtered set, counts as
            // manual. Only CheckMaintenanceWindow's null yields policy.
            var trigger = requestedKbs != null ? "manual" : "policy";

            await RunInstallChain(kbs, trigger);
        }
        catch
        {
            // On an exception, the state returns to Idle only if it is still Scanning; a state
            // already advanced by RunInstallChain is kept. The exception is rethrown to the
            // caller.
            lock (_lock) { if (_state == PatchState.Scanning) _state = PatchState.Idle; }
            throw;
        }
    }

    public async Task TriggerUninstall(List<string> kbs)
    {
        // Removes KBs in the given order, emitting the same progress and completion events as an
        // install. There is no policy filter, state file or reboot decision: a pending restart is
        // only recorded in _rebootPending and in the completion payload.
        if (kbs == null || kbs.Count == 0) return;

        lock (_lock)
        {
            if (_state != PatchState.Idle && _state != PatchState.WaitApproval)
            {
                Log.Agent($"Patch uninstall rejected — state={_state}");
                return;
            }
            // The state goes straight to Installing, so GetStatus reports installing during an
            // uninstall.
            _state = PatchState.Installing;
        }

        _cancelRequested = false;
        _totalKbs = kbs.Count;
        _completedKbs = 0;
        OnSendIpc?.Invoke("PATCH_INSTALL_STARTED", new PatchInstallStartedPayload { TotalKbs = kbs.Count, Kbs = kbs });

        int successCount = 0, failedCount = 0, skippedCount = 0;
        var failedKbs = new List<string>();
        var skippedKbs = new List<string>();
        bool rebootRequired = false;

        for (int i = 0; i < kbs.Count; i++)
        {
            // Cancellation is checked only between KBs; an uninstall already in progress runs to
            // its end.
            if (_cancelRequested) break;

            var kb = kbs[i];
            _currentKb = kb;
            OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
            {
                CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "uninstalling"
            });

            await ReportInstallEvent(kb, "uninstall_started", null, null, "manual");

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = WindowsUpdateCollector.UninstallUpdate(kb);
            sw.Stop();

            // Duration is truncated to whole seconds, so a 1.9-second removal reports 1.
            int dur = (int)sw.Elapsed.TotalSeconds;

            if (result.Success)
            {
                successCount++;
                // Only successes are counted, so skipped and failed KBs do not advance the
                // progress shown by GetStatus.
                _completedKbs = successCount;
                
                await ReportInstallEvent(kb, "uninstall_success", null, dur, "manual");
                OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
                {
                    CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "uninstalled"
                });

                if (result.RestartPending)
                {
                    rebootRequired = true;
                    _rebootPending = true;
                    Log.Agent($"Patch {kb} uninstall requires reboot");
                }
            }
            else if (result.Skipped)
            {
                skippedCount++;
                skippedKbs.Add(kb);
                // The platform event for a skipped uninstall reuses the install_skipped action.
                await ReportInstallEvent(kb, "install_skipped", result.ErrorMessage, dur, "manual");
                OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
                {
                    CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "skipped", Error = result.ErrorMessage
                });
            }
            else
            {
                failedCount++;
                failedKbs.Add(kb);
                await ReportInstallEvent(kb, "uninstall_failed", result.ErrorMessage, dur, "manual");
                OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
                {
                    CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "failed", Error = result.ErrorMessage
                });
            }
        }

        _currentKb = null;

        OnSendIpc?.Invoke("PATCH_INSTALL_COMPLETE", new PatchInstallCompletePayload
        {
            SuccessCount = successCount, FailedCount = failedCount, SkippedCount = skippedCount,
            FailedKbs = failedKbs, SkippedKbs = skippedKbs, RebootRequired = rebootRequired
        });

        Log.Agent($"Patch uninstall complete: {successCount} success, {failedCount} failed, {skippedCount} skipped, reboot={rebootRequired}");

        // Returns to Idle whether the loop finished or was cancelled.
        lock (_lock) { _state = PatchState.Idle; }
    }




    // ── Policy filter ──

    private List<PatchInfo> FilterByPolicy(List<PatchInfo> patches)
    {
        // Apply scope
        IEnumerable<PatchInfo> filtered = patches;

        // SecurityOnly keeps only critical and security severities. The blacklist then removes
        // listed KBs. Both use exact, case-sensitive string matches.
        if (_policy.Scope.SecurityOnly)
            filtered = filtered.Where(p => p.Severity == "critical" || p.Severity == "security");

        if (_policy.BlacklistKbs.Count > 0)
            filtered = filtered.Where(p => !_policy.BlacklistKbs.Contains(p.Kb));

        var result = filtered.ToList();

        HashSet<string> approved;
        lock (_lock)
        {
            // The approved list is copied under the lock because AddApprovedKbs can change it
            // concurrently.
            approved = new HashSet<string>(_policy.ApprovedKbs);
        }

        // auto_all passes everything left after the filters. auto_critical_security also passes
        // approved KBs of other severities. manual passes only approved KBs. Any other mode
        // behaves like auto_all. Example: with a critical KB1, an optional KB2 and an approved
        // list of KB2, auto_critical_security yields both and manual yields only KB2.
        return _policy.ApprovalMode switch
        {
            "auto_all" => result, // everything passes
            "auto_critical_security" => result
                .Where(p => p.Severity is "critical" or "security" || approved.Contains(p.Kb))
                .ToList(),
            "manual" => result
                .Where(p => approved.Contains(p.Kb))
                .ToList(),
            _ => result
        };
    }

    // ── Install chain ──

    private async Task RunInstallChain(List<string> kbs, string triggeredBy)
    {
        // Installs KBs in order and persists each outcome. It stops at the first KB that leaves a
        // restart pending and hands off to HandleRebootDecision; otherwise it deletes the state
        // file and returns to Idle.
        _cancelRequested = false;
        _totalKbs = kbs.Count;
        _completedKbs = 0;

        lock (_lock) { _state = PatchState.PreInstallHooks; }

        // Pre-patch backup hook
        try { OnPrePatchBackup?.Invoke(); }
        catch (Exception ex) { Log.Error("Pre-patch backup hook failed: " + ex.Message); }

        // Persist install state for crash resume
        var installState = new PatchInstallState
        {
            ChainId = Guid.NewGuid().ToString(),
            StartedAt = DateTime.UtcNow.ToString("o"),
            AllKbs = kbs,
            TriggeredBy = triggeredBy,
        };
        // Each chain gets a new ChainId. A resumed chain's AllKbs therefore holds only the KBs
        // that remained.
        _installState = installState;
        // Saved before the first install. Until a KB sets RebootPending, a restart leaves a file
        // that ApplyPolicy will not resume.
        SaveState(installState);

        lock (_lock) { _state = PatchState.Installing; }

        OnSendIpc?.Invoke("PATCH_INSTALL_STARTED", new PatchInstallStartedPayload { TotalKbs = kbs.Count, Kbs = kbs });

        int successCount = 0, failedCount = 0, skippedCount = 0;
        var failedKbs = new List<string>();
        var skippedKbs = new List<string>();
        bool rebootRequired = false;

        for (int i = 0; i < kbs.Count; i++)
        {
            if (_cancelRequested) break;

            var kb = kbs[i];
            _currentKb = kb;
            OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
            {
                CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "installing"
            });

            await ReportInstallEvent(kb, "install_started", null, null, triggeredBy);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The install runs synchronously inside this async method, so the calling thread is
            // held until Windows Update returns.
            var result = WindowsUpdateCollector.InstallUpdate(kb);
            sw.Stop();

            int dur = (int)sw.Elapsed.TotalSeconds;

            if (result.Success)
            {
                successCount++;
                _completedKbs = successCount;
                installState.CompletedKbs.Add(kb);
                // CompletedKbs is persisted before the restart check, so a resume excludes this
                // KB.
                SaveState(installState);

                // A success that still needs a restart is reported to the platform as
                // reboot_pending instead of install_success.
                var action = result.RestartPending ? "reboot_pending"
                                                   : "install_success";
                await ReportInstallEvent(kb, action, null, dur, triggeredBy);
                OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
                {
                    CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "success"
                });

                if (result.RestartPending)
                {
                    rebootRequired = true;
                    _rebootPending = true;
                    // RebootPending in the file is what lets ApplyPolicy resume after the restart.
                    installState.RebootPending = true;
                    SaveState(installState);
                    Log.Agent($"Patch {kb} requires reboot — stopping chain, {kbs.Count - i - 1} KBs remain");
                    // Example: with 5 KBs and a restart needed at index 1, the log reports 3
                    // remaining, and those are left for ResumeAfterReboot.
                    break; // STOP further installs — restart will resume
                }
            }
            else if (result.Skipped)
            {
                skippedCount++;
                skippedKbs.Add(kb);
                // Skipped KBs are persisted but not subtracted on resume, so they are retried if
                // the scan still offers them.
                installState.SkippedKbs.Add(kb);
                SaveState(installState);
                await ReportInstallEvent(kb, "install_skipped", result.ErrorMessage, dur, triggeredBy);
                OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
                {
                    CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "skipped", Error = result.ErrorMessage
                });
            }
            else
            {
                failedCount++;
                failedKbs.Add(kb);
                // Failed KBs are subtracted on resume, so a failure is not retried within this
                // chain.
                installState.FailedKbs.Add(kb);
                SaveState(installState);
                await ReportInstallEvent(kb, "install_failed", result.ErrorMessage, dur, triggeredBy);
                OnSendIpc?.Invoke("PATCH_INSTALL_PROGRESS", new PatchInstallProgressPayload
                {
                    CurrentKb = kb, CurrentIndex = i + 1, TotalKbs = kbs.Count, Status = "failed", Error = result.ErrorMessage
                });
                // Continue to next KB — failures don't stop the chain
            }
        }

        _currentKb = null;

        // PostInstall lasts only until the reboot decision or the return to Idle below.
        lock (_lock) { _state = PatchState.PostInstall; }

        OnSendIpc?.Invoke("PATCH_INSTALL_COMPLETE", new PatchInstallCompletePayload
        {
            SuccessCount = successCount, FailedCount = failedCount, SkippedCount = skippedCount,
            FailedKbs = failedKbs, SkippedKbs = skippedKbs, RebootRequired = rebootRequired
        });

        Log.Agent($"Patch install complete: {successCount} success, {failedCount} failed, {skippedCount} skipped, reboot={rebootRequired}");

        // With a restart pending, the state file is kept for the resume; otherwise it is deleted.
        if (rebootRequired)
        {
            lock (_lock) { _state = PatchState.RebootDecision; }
            HandleRebootDecision(installState);
        }
        else
        {
            ClearState();
            lock (_lock) { _state = PatchState.Idle; }
        }
    }

    private async Task ReportInstallEvent(string kb, string action, string? error, int? durationSec, string triggeredBy)
    {
        // Returns silently until SetIdentity has run. API failures are only logged and never stop
        // the chain.
        if (_agentId == null || _accessToken == null) return;
        try
        {
            // timestampUtc records when the event is reported, not when the install finished.
            await _api.ReportPatchInstallResult(_agentId, _accessToken, new
            {
                kb,
                action,
                error,
                durationSec,
                timestampUtc = DateTime.UtcNow.ToString("o"),
                triggeredBy,
            });
        }
        catch (Exception ex)
        {
            Log.Error("Patch install report failed: " + ex.Message);
        }
    }

    // ── Reboot decision ──

    private void HandleRebootDecision(PatchInstallState state)
    {
        // Only auto, prompt_user, suppress and schedule are handled. Any other value arms no timer
        // and leaves the state at RebootDecision.
        var policy = _policy.Reboot.Policy;
        Log.Agent($"Reboot decision: policy={policy}");

        switch (policy)
        {
            case "auto":
                // ParseDuration returns 0 for empty or unrecognised text, and a 0 ms timer fires
                // at once. Example: PromptDelay 15m gives 900000 ms and a countdown of 15 minutes.
                var promptDelay = ParseDuration(_policy.Reboot.PromptDelay);
                _rebootDeadline = DateTime.UtcNow.AddMilliseconds(promptDelay);
                OnSendIpc?.Invoke("PATCH_REBOOT_COUNTDOWN", new PatchRebootCountdownPayload { RemainingMinutes = promptDelay / 60000 });
                _rebootTimer = new System.Threading.Timer(_ => ExecuteReboot(), null, promptDelay, Timeout.Infinite);
                break;

            case "prompt_user":
                var forceAfter = ParseDuration(_policy.Reboot.ForceAfter);
                // Example: ForceAfter 8h gives 28800000 ms, a deadline 8 hours ahead and
                // DeferMaxHours 8. With no force time there is no deadline or timer, and the
                // reboot waits for a DeferReboot or ExecuteReboot call.
                _rebootDeadline = forceAfter > 0 ? DateTime.UtcNow.AddMilliseconds(forceAfter) : null;
                OnSendIpc?.Invoke("PATCH_REBOOT_PROMPT", new PatchRebootPromptPayload {
                    Reason = "Updates installed. Restart required to complete.",
                    DeferMaxHours = forceAfter > 0 ? (int)(forceAfter / 3600000) : 0,
                    DeferDeadline = _rebootDeadline?.ToString("o"),
                    PendingKbs = state.AllKbs.Except(state.CompletedKbs).Except(state.FailedKbs).ToList()
                });
                if (forceAfter > 0)
                {
                    _rebootTimer = new System.Threading.Timer(_ => ExecuteReboot(), null, forceAfter, Timeout.Infinite);
                }
                break;

            case "suppress":
                Log.Agent("Reboot suppressed by policy — remaining KBs deferred");
                // Deleting the state file means the KBs left after the break are not resumed after
                // a later restart; a new install picks them up only if a scan still offers them.
                ClearState();
                lock (_lock) { _state = PatchState.Idle; }
                break;

            case "schedule":
                ScheduleRebootAtWindowEnd(state);
                break;

            default: break;
        }
    }

    private void ScheduleRebootAtWindowEnd(PatchInstallState installState)
    {
        // No usable window? Fall through to safe default (pending, no reboot yet) —
        // better than rebooting someone's user session at a random time.
        var deadline = ComputeNextMaintenanceWindowEnd(DateTime.UtcNow, _policy.Window);
        // The state returns to Idle but the file keeps RebootPending, so a restart from elsewhere
        // still resumes the chain through ApplyPolicy.
        if (deadline == null)
        {
            Log.Agent("Reboot policy=schedule but no usable maintenance window — reboot pending, operator action required");
            lock (_lock) { _state = PatchState.Idle; }
            return;
        }

        // Whole-millisecond delay until the window end, normally positive because the computed end
        // lies in the future.
        var delayMs = (long)(deadline.Value - DateTime.UtcNow).TotalMilliseconds;
        if (delayMs <= 0)
        {
            // Already past (race with CheckMaintenanceWindow's 60s tick) — reboot now.
            Log.Agent("Scheduled window-end is already in the past — rebooting now");
            ExecuteReboot();
            return;
        }

        // Persist the deadline BEFORE arming the timer so an agent/service restart
        // can re-arm from scheduled state instead of abandoning the chain.
        installState.RebootScheduledAt = deadline.Value.ToString("o");
        // This stored string is what ResumeScheduledRebootIfAny parses after an agent restart.
        SaveState(installState);

        _rebootDeadline = deadline.Value;
        lock (_lock) { _state = PatchState.RebootDecision; }
        OnSendIpc?.Invoke("PATCH_REBOOT_COUNTDOWN", new PatchRebootCountdownPayload { RemainingMinutes = (int)Math.Min(int.MaxValue, delayMs / 60000) });

        // The due time is clamped to int.MaxValue milliseconds, about 24.8 days.
        var clampedDelayMs = Math.Min(delayMs, int.MaxValue);
        _rebootTimer = new System.Threading.Timer(_ => ExecuteReboot(), null, clampedDelayMs, System.Threading.Timeout.Infinite);
        Log.Agent($"Reboot scheduled for {installState.RebootScheduledAt} — fires in {delayMs / 60000} min");
    }

    /// <summary>
    /// Computes the next future moment (in UTC) at which the policy's maintenance-window
    /// end occurs, given the current wall-clock instant.
    ///
    /// The maintenance-window end is the natural "all work is done" anchor — patches have
    /// just finished installing, and the window is when patching is expected to be safe.
    /// Rebooting AT that instant means the reboot is always inside the allowed window,
    /// without needing the maintenance-check tick (60s) to notice the window and fire.
    ///
    /// Returns null when no window is configured or the window config is unparseable —
    /// caller decides whether to fall back, skip, or alert. Pure function (no Log, no
    /// instance state) so it's trivially unit-testable.
    /// </summary>
    public static DateTime? ComputeNextMaintenanceWindowEnd(DateTime now, PatchMaintenanceWindow? window)
    {
        if (window == null || !window.Enabled) return null;
        // StartTime must parse even though only EndTime is used to pick the reboot instant.
        if (!TimeSpan.TryParse(window.StartTime, out var start)) return null;
        if (!TimeSpan.TryParse(window.EndTime, out var end)) return null;

        TimeZoneInfo tz;
        try
        {
            // An empty or unknown zone id means UTC here, whereas IsInPatchWindow falls back to
            // the machine's local zone.
            tz = string.IsNullOrEmpty(window.Timezone)
                ? TimeZoneInfo.Utc
                : TimeZoneInfo.FindSystemTimeZoneById(window.Timezone);
        }
        catch
        {
            tz = TimeZoneInfo.Utc;
        }

        // A non-UTC input is converted to UTC first, so Local and Unspecified values are both
        // treated as machine-local time.
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(
            now.Kind == DateTimeKind.Utc ? now : DateTime.SpecifyKind(now.ToUniversalTime(), DateTimeKind.Utc), tz);
        var localNowUnspec = DateTime.SpecifyKind(localNow, DateTimeKind.Unspecified);

        var todayEnd = DateTime.SpecifyKind(localNow.Date + end, DateTimeKind.Unspecified);
        // Example: with EndTime 06:00 and a zone-local now of 22:30, today's 06:00 has passed and
        // tomorrow's is chosen; at 05:00, today's 06:00 is chosen. An end equal to now counts as
        // passed.
        var candidate = todayEnd > localNowUnspec ? todayEnd : todayEnd.AddDays(1);

        // The local candidate is converted back using that zone's offset on the candidate date.
        return TimeZoneInfo.ConvertTimeToUtc(candidate, tz);
    }

    public void DeferReboot(int hours)
    {
        // Only valid while a reboot decision is pending. The old timer is replaced by one set for
        // now plus hours, capped at _rebootDeadline when one exists. Example: a 4-hour deferral
        // with a deadline 2 hours away arms a 2-hour timer.
        if (_state != PatchState.RebootDecision) return;

        _rebootTimer?.Dispose();
        var deadline = _rebootDeadline;
        var newDeadline = DateTime.UtcNow.AddHours(hours);
        if (deadline != null && newDeadline > deadline.Value)
            newDeadline = deadline.Value; // cap at force-reboot time

        var delayMs = (long)(newDeadline - DateTime.UtcNow).TotalMilliseconds;
        // A deadline that has already passed yields 0, so the reboot fires at once.
        if (delayMs < 0) delayMs = 0;

        var clampedDelayMs = Math.Min(delayMs, int.MaxValue);
        _rebootTimer = new System.Threading.Timer(_ => ExecuteReboot(), null, clampedDelayMs, System.Threading.Timeout.Infinite);
        
        OnSendIpc?.Invoke("PATCH_REBOOT_COUNTDOWN", new PatchRebootCountdownPayload { RemainingMinutes = (int)Math.Min(int.MaxValue, delayMs / 60000) });
        Log.Agent($"Reboot deferred by {hours}h, deadline={newDeadline:o}");
    }

    public void ExecuteReboot()
    {
        // Disposing the timer first prevents a second firing when this is called directly. The /r
        // /t 5 arguments restart after a five-second delay and show the quoted comment.
        _rebootTimer?.Dispose();
        Log.Agent("Executing reboot for patch installation");
        OnSendIpc?.Invoke("PATCH_REBOOT_COUNTDOWN", new PatchRebootCountdownPayload { RemainingMinutes = 0 });

        try
        {
            // Use shutdown.exe — respects Windows shutdown policy and gracefully closes apps
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "shutdown",
                Arguments = "/r /t 5 /c \"AlriVio: Restarting to complete update installation\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch (Exception ex)
        {
            // Failure to start the process is only logged. State and the state file stay as they
            // were.
            Log.Error("Reboot failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes effect before the next KB of an install or uninstall loop. Reboot timers are not
    /// affected.
    /// </summary>
    public void CancelInstall() { _cancelRequested = true; Log.Agent("Patch install cancel requested"); }

    // ── Crash resume after reboot ──

    private async Task ResumeAfterReboot()
    {
        // Reached only from ApplyPolicy, after it has seen a persisted chain with RebootPending.
        if (_installState == null) return;
        Log.Agent("Resuming patch chain " + _installState.ChainId + " after reboot");

        // After post-reboot detection, actual install statuses come from this scan response.
        var report = WindowsUpdateCollector.ScanAvailableUpdates();
        _lastScanAt = DateTime.UtcNow;
        _rebootPending = report.PendingReboot;

        // Example: with AllKbs KB1–KB4, CompletedKbs KB1, FailedKbs KB2 and a scan still offering
        // KB3 and KB4, the result is KB3 and KB4. KBs the scan no longer lists are dropped, and
        // the current policy is not applied again.
        var remaining = _installState.AllKbs
            .Except(_installState.CompletedKbs)
            .Except(_installState.FailedKbs)
            .Where(kb => report.Patches.Any(p => p.Kb == kb)) // only ones still pending
            .ToList();

        if (remaining.Count == 0)
        {
            Log.Agent("All KBs installed after reboot — chain complete");
            ClearState();
            lock (_lock) { _state = PatchState.Idle; }
            return;
        }

        Log.Agent($"Resuming install of {remaining.Count} remaining KBs");
        // Calls the chain directly, without TriggerInstall's state check; _resumeRunning in
        // ApplyPolicy keeps a second resume out.
        await RunInstallChain(remaining, _installState.TriggeredBy);
    }

    // ── Maintenance window (periodic check) ──

    private void CheckMaintenanceWindow()
    {
        // Runs on a timer thread every 60 seconds. An install starts only when the manager is
        // Idle, the policy is enabled, the time is inside the window, and, in manual mode, at
        // least one KB is approved.
        if (_state != PatchState.Idle || !_policy.Enabled) return;

        var window = _policy.Window;
        if (window == null || !window.Enabled) return;

        // Simple check: is current time within policy window?
        if (!IsInPatchWindow()) return;

        int approvedCount;
        lock (_lock) { approvedCount = _policy.ApprovedKbs.Count; }
        if (_policy.ApprovalMode == "manual" && approvedCount == 0) return;

        Log.Agent("Maintenance window active — triggering install of approved patches");
        // A null list marks the chain as policy-triggered. Every tick inside the window can start
        // another install once the state is back to Idle.
        _ = Task.Run(() => TriggerInstall(null));
    }

    // ── WSUS detection ──

    private void DetectWsus()
    {
        try
        {
            // A non-empty WUServer value under the Windows Update policy key counts as
            // WSUS-managed. A missing key or a read error counts as not managed.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate");
            var wuServer = key?.GetValue("WUServer")?.ToString();
            _wsusManaged = !string.IsNullOrEmpty(wuServer);
        }
        catch { _wsusManaged = false; }
    }

    // ── Status ──

    public PatchStatusData GetStatus()
    {
        // All fields are read without the lock, so a snapshot can mix values from slightly
        // different moments.
        return new PatchStatusData
        {
            State = _state.ToString().ToLowerInvariant(),
            CurrentKb = _currentKb,
            TotalKbs = _totalKbs,
            CompletedKbs = _completedKbs,
            WsusManaged = _wsusManaged,
            LastScanAt = _lastScanAt?.ToString("o"),
            RebootPending = _rebootPending,
            RebootDeadline = _rebootDeadline?.ToString("o"),
        };
    }

    // ── State persistence ──

    private void SaveState(PatchInstallState state)
    {
        try
        {
            // The whole file is rewritten on every call. A failure is logged, and the chain
            // continues with only the in-memory state.
            var json = System.Text.Json.JsonSerializer.Serialize(state);
            File.WriteAllText(Constants.PatchInstallStatePath, json);
        }
        catch (Exception ex) { Log.Error("Patch state save failed: " + ex.Message); }
    }

    private PatchInstallState? LoadState()
    {
        try
        {
            // A missing, unreadable or malformed file yields null, which means nothing is resumed.
            if (!File.Exists(Constants.PatchInstallStatePath)) return null;
            var json = File.ReadAllText(Constants.PatchInstallStatePath);
            return System.Text.Json.JsonSerializer.Deserialize<PatchInstallState>(json);
        }
        catch (Exception ex) { Log.Error("Patch state load failed: " + ex.Message); return null; }
    }

    private void ClearState()
    {
        _installState = null;
        // Delete errors are ignored. File.Delete does not throw when the file is already absent.
        try { File.Delete(Constants.PatchInstallStatePath); } catch { }
    }

    // ── Helpers ──

    private bool IsInPatchWindow()
    {
        var w = _policy.Window;
        if (w == null || !w.Enabled) return false;

        TimeZoneInfo tz;
        try
        {
            // An empty or unknown zone id falls back to the machine's local zone here.
            tz = string.IsNullOrEmpty(w.Timezone)
                ? TimeZoneInfo.Local
                : TimeZoneInfo.FindSystemTimeZoneById(w.Timezone);
        }
        catch { tz = TimeZoneInfo.Local; }

        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);

        if (!TimeSpan.TryParse(w.StartTime, out var start)) return false;
        if (!TimeSpan.TryParse(w.EndTime, out var end)) return false;

        var tod = now.TimeOfDay;
        // When start is before end, the range is inclusive on both ends. Otherwise the window
        // wraps midnight, so equal bounds cover the whole day. Example: for 22:00–04:00, 23:30 and
        // 03:00 are inside and 12:00 is outside.
        return start < end ? (tod >= start && tod <= end) : (tod >= start || tod <= end);
    }

    private static int ParseDuration(string duration)
    {
        // Only m and h suffixes are recognised. Anything else, including never, returns 0, which
        // callers treat as no force time or as an immediate reboot. Example: 90m gives 5400000.
        // The product is an int, so hour counts above 596 wrap.
        if (string.IsNullOrEmpty(duration)) return 0;
        if (duration.EndsWith('m')) { if (int.TryParse(duration[..^1], out var m)) return m * 60 * 1000; }
        if (duration.EndsWith('h')) { if (int.TryParse(duration[..^1], out var h)) return h * 3600 * 1000; }
        if (duration == "never") return 0;
        return 0;
    }

    public void Dispose()
    {
        // Sets the cancel flag so a running chain stops before its next KB. The state file is left
        // in place for a later resume.
        _cancelRequested = true;
        _maintenanceTimer?.Dispose();
        _rebootTimer?.Dispose();
    }
}
