/*
 * Runs the agent service's side of the local pipe to the tray app, plus two throttled periodic
 * jobs: the Windows Update scan with optional auto-install, and the script poll. When a tray
 * connects or sends GET_STATUS, cached fields are replayed so its view is current at once. Every
 * other tray message is routed by type to enrollment, consent, support, backup, guard, patch and
 * policy-override handlers. Work that would block goes to discarded background tasks. _identity is
 * the shared gate: anything needing server credentials checks it, HandleEnrollRequest sets it and
 * HandleResetEnrollment clears it. BuildStatus and BuildPolicyStatus turn the cached fields into
 * the snapshots sent over the pipe.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Collectors;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Core.Ipc;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    /// <summary>
    /// Scans at most once per 20 hours. It reports over the command websocket when that is
    /// connected and over the REST API otherwise. It auto-installs only under an auto approval mode
    /// and only inside the maintenance window. An exception at any step ends the whole run,
    /// including any remaining installs, and is only logged.
    /// </summary>
    private async Task RunPatchScan()
    {
        if (_identity == null) return;
        // Worked example: with the last scan at 08:00, a call at 03:00 the next day is 19 hours
        // later and returns; a call at 04:00 is 20 hours later and runs.
        if ((DateTime.UtcNow - _lastPatchScan).TotalHours < 20) return;
        try
        {
            _log.Agent("Starting Windows Update scan...");
            var report = WindowsUpdateCollector.ScanAvailableUpdates();
            // The timestamp is written only after ScanAvailableUpdates returns, so a scan that
            // throws is retried on the next call. The report is cached before it is sent, so
            // BuildStatus sees the new patch list even if reporting fails.
            _lastPatchScan = DateTime.UtcNow;
            _lastPatchReport = report;
            if (report.Patches.Count > 0)
                _log.Agent($"Patch scan: {report.Patches.Count} updates available, reboot pending: {report.PendingReboot}");
            if (_cmdWs?.IsConnected == true)
            {
                // The websocket message carries only KB, title and severity per patch plus the
                // three flags; the API fallback receives the whole report object.
                await _cmdWs.SendAsync("patch_report", new { type = "scan_complete", available = report.Patches.Select(p => new { p.Kb, p.Title, p.Severity }), pendingReboot = report.PendingReboot, windowsAutoUpdate = report.WindowsAutoUpdate, defenderRealtime = report.WindowsDefenderRealtime });
            }
            else
            {
                await _api.ReportPatchScan(_identity.AgentId, _identity.AccessToken, report);
            }
            // A null policy or any other approval mode leaves the run as report-only.
            if (_patchPolicy?.ApprovalMode is "auto_all" or "auto_critical_security")
            {
                if (WindowsUpdateCollector.IsInMaintenanceWindow(_patchPolicy.MaintenanceWindow))
                {
                    // auto_critical_security keeps patches whose Severity is exactly "critical" or
                    // "important"; the string comparison is case-sensitive.
                    var toInstall = _patchPolicy.ApprovalMode == "auto_all"
                        ? report.Patches
                        : report.Patches.Where(p => p.Severity is "critical" or "important").ToList();
                    foreach (var patch in toInstall)
                    {
                        // Installation is by KB number, so a patch without one is never
                        // auto-installed even when it passed the severity filter.
                        if (!string.IsNullOrEmpty(patch.Kb))
                        {
                            _log.Agent($"Auto-installing {patch.Kb}: {patch.Title}");
                            // Installs run one after another on this call path, and each result is
                            // reported before the next install starts.
                            var result = WindowsUpdateCollector.InstallUpdate(patch.Kb);
                            if (_cmdWs?.IsConnected == true)
                            {
                                await _cmdWs.SendAsync("patch_report", new { type = "install_result", kb = result.Kb, success = result.Success, restartPending = result.RestartPending });
                            }
                            else
                            {
                                await _api.ReportPatchInstall(_identity.AgentId, _identity.AccessToken, result);
                            }
                            // No reboot happens here. Each patch that leaves a restart pending
                            // sends its own REBOOT_PENDING broadcast, so two such patches give the
                            // tray two notices with the same delay.
                            if (result.RestartPending && _patchPolicy.AutoReboot)
                            {
                                _log.Agent($"Reboot scheduled in {_patchPolicy.RebootDelayMinutes} minutes");
                                _pipe.Broadcast(IpcMessage.Create("REBOOT_PENDING", new { delayMinutes = _patchPolicy.RebootDelayMinutes, reason = $"Windows Update {patch.Kb} requires restart" }));
                            }
                        }
                    }
                }
                else
                {
                    _log.Agent("Patches available but outside maintenance window — skipping install");
                }
            }
        }
        catch (Exception ex) { _log.Error($"Patch scan/install failed: {ex.Message}"); }
    }

    /// <summary>
    /// Unlike RunPatchScan, the timestamp is set before the poll, so a failing poll still waits the
    /// full 25 seconds before the next try.
    /// </summary>
    private async Task PollScripts()
    {
        if (_identity == null) return;
        if ((DateTime.UtcNow - _lastScriptPoll).TotalSeconds < 25) return;
        _lastScriptPoll = DateTime.UtcNow;
        try
        {
            await _scripts.PollAndExecute(_identity.AgentId, _identity.AccessToken);
        }
        catch (Exception ex) { _log.Error($"Script poll failed: {ex.Message}"); }
    }

    /// <summary>
    /// Sends the full picture to one newly connected tray, in this order: status, then support
    /// tickets, recording indicator, active session, branding, UI tabs, remote badge, and finally
    /// policy status. All sends share one try block, so an exception in an early send skips every
    /// later replay for that client.
    /// </summary>
    private void HandleClientConnected(PipeClientConnection client)
    {
        try
        {
            var status = BuildStatus();
            _log.Debug($"[diag/pipe] tray connected — sending initial StatusUpdate " +
                $"enrolled={status.Enrolled} agentId={(string.IsNullOrEmpty(status.AgentId) ? "EMPTY" : status.AgentId)} " +
                $"brandingCached={(_lastBranding is not null)}");
            _pipe.Send(client, IpcMessage.Create("STATUS_UPDATE", status));

            // Replay cached support state so a tray restart recovers the
            // current view immediately instead of waiting for the next sync.
            var cachedSupport = CredentialStore.LoadSupportTicketsSnapshot();
            // A null snapshot or one with zero tickets sends nothing.
            if (cachedSupport is { Tickets.Count: > 0 })
            {
                _log.Agent($"[SupportState] Replaying {cachedSupport.Tickets.Count} ticket(s) to newly-connected tray");
                _pipe.Send(client, IpcMessage.Create("SUPPORT_TICKETS_SYNC", new
                {
                    tickets = cachedSupport.Tickets,
                    totalActive = cachedSupport.TotalActive
                }));
            }

            // Replay cached recording/session indicators so the tray displays
            // them right away after a restart instead of waiting for the next
            // server-side state change (recording toggle / session start).
            if (_lastRecordingNotify is { Active: true })
            {
                _log.Agent($"[RecordingNotify] Replaying active state to newly-connected tray (session={_lastRecordingNotify.SessionId} tech={_lastRecordingNotify.TechnicianName ?? "null"})");
                _pipe.Send(client, IpcMessage.Create("RECORDING_NOTIFY", _lastRecordingNotify));
            }
            // A session already marked Ended is not replayed, just as an inactive recording notice
            // is skipped above.
            if (_lastActiveSession is { Ended: false })
            {
                _log.Agent($"[ActiveSession] Replaying active session to newly-connected tray (session={_lastActiveSession.SessionId} operator={_lastActiveSession.OperatorName ?? "null"})");
                _pipe.Send(client, IpcMessage.Create("ACTIVE_SESSION", _lastActiveSession));
            }

            // Replay cached branding; fetch it eagerly if nothing is cached yet
            if (_lastBranding != null)
                _pipe.Send(client, IpcMessage.Create("BRANDING_UPDATE", _lastBranding));
            else if (_identity != null)
                _ = FetchBrandingAsync();

            // Replay cached UI tabs alongside branding.
            if (_lastUiTabs != null)
                _pipe.Send(client, IpcMessage.Create("UI_TABS_UPDATE", _lastUiTabs));

            // Replay cached remote-badge policy so a tray connecting
            // mid-session shows the badge right away.
            if (_lastRemoteBadge != null)
                _pipe.Send(client, IpcMessage.Create("REMOTE_BADGE_POLICY", _lastRemoteBadge));

            // Send current policy status
            _pipe.Send(client, IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
        }
        catch (Exception ex) { _log.Error($"HandleClientConnected replay failed: {ex.Message}"); }
    }

    /// <summary>
    /// Dispatches one tray message by its Type string. An unknown type falls through without
    /// effect. A handler whose payload deserializes to null is skipped. Network and long-running
    /// work is started as discarded tasks, so this method returns without waiting for it.
    /// </summary>
    private void HandlePipeMessage(PipeClientConnection client, IpcMessage msg)
    {
        switch (msg.Type)
        {
            case "GET_STATUS":
                // This replay differs from HandleClientConnected: it includes the backup schedule
                // but not the support tickets or policy status. A change to one list must be made
                // deliberately in the other.
                _log.Debug($"[diag/pipe] GetStatus received — replying StatusUpdate + cached state (branding={(_lastBranding is not null)} session={(_lastActiveSession is not null)} rec={(_lastRecordingNotify is not null)})");
                _pipe.Send(client, IpcMessage.Create("STATUS_UPDATE", BuildStatus()));
                // Replay cached branding so newly-connected tray updates immediately
                if (_lastBranding != null)
                    _pipe.Send(client, IpcMessage.Create("BRANDING_UPDATE", _lastBranding));
                // Replay cached session/recording so tray updates immediately
                if (_lastActiveSession is { Ended: false })
                    _pipe.Send(client, IpcMessage.Create("ACTIVE_SESSION", _lastActiveSession));
                if (_lastRecordingNotify is { Active: true })
                    _pipe.Send(client, IpcMessage.Create("RECORDING_NOTIFY", _lastRecordingNotify));
                // Replay cached UI tabs (see HandleClientConnected comment).
                if (_lastUiTabs != null)
                    _pipe.Send(client, IpcMessage.Create("UI_TABS_UPDATE", _lastUiTabs));
                // Replay cached remote-badge policy (see HandleClientConnected).
                if (_lastRemoteBadge != null)
                    _pipe.Send(client, IpcMessage.Create("REMOTE_BADGE_POLICY", _lastRemoteBadge));
                // Replay last Backup schedule payload so the settings window
                // can populate its schedule view before the next refresh.
                var cachedSchedule = _backup.LastSchedulePayload;
                // The schedule payload is a nullable value; before the backup component has one,
                // nothing is sent.
                if (cachedSchedule.HasValue)
                    _pipe.Send(client, IpcMessage.Create("BACKUP_SCHEDULE", cachedSchedule.Value));
                // Cold-start: if no branding cached and we're enrolled,
                // fetch eagerly so the tray doesn't show default icon/colors.
                if (_lastBranding is null && _identity != null)
                    _ = FetchBrandingAsync();
                break;

            // This only logs; no enrollment state changes here, because the tray has already
            // talked to the server.
            case "ENROLLMENT_RESULT":
                // Tray app already posted to server, just confirm
                var enrollResult = msg.GetPayload<EnrollmentResultPayload>();
                if (enrollResult?.Success == true)
                {
                    _log.Agent("Enrollment completed via tray app");
                }
                break;

            case "ENROLL_REQUEST":
                var enrollReq = msg.GetPayload<EnrollRequestPayload>();
                // A payload that fails to deserialize is dropped without any reply to the tray.
                if (enrollReq == null) break;
                HandleEnrollRequest(enrollReq);
                break;

            case "CONSENT_RESPONSE":
                var consent = msg.GetPayload<ConsentResponsePayload>();
                if (consent == null) break;
                HandleConsentResponse(consent);
                break;

            case "CLOSE_REMOTE_SESSION":
                var closeReq = msg.GetPayload<CloseRemoteSessionPayload>();
                // A missing or empty session id only logs a warning and publishes nothing.
                if (closeReq == null || string.IsNullOrEmpty(closeReq.SessionId))
                {
                    _log.Warning("[CloseRemoteSession] missing sessionId");
                    break;
                }
                // The publish is not awaited and uses CancellationToken.None, so its outcome does
                // not reach this method.
                _log.Agent($"[CloseRemoteSession] user requested terminate for session={closeReq.SessionId}");

                // Publish the close as a remote-session event so the
                // server-side policy gates apply to it.
                _ = NatsEventPublisher.PublishRemoteSessionEventAsync(
                    closeReq.SessionId,
                    Alrivio.Agent.V1.RemoteSessionEventType.RemoteSessionEvtEnd,
                    JsonSerializer.Serialize(new { user = true }),
                    CancellationToken.None);
                break;

            case "REMOTE_LAUNCHED":
                var launched = msg.GetPayload<RemoteLaunchedPayload>();
                // TryRemove on the concurrent map completes each waiting launch request at most
                // once. An unknown or repeated RequestId is ignored. The waiter receives the pid
                // on success and null on failure.
                if (launched != null && _remoteLaunchRequests.TryRemove(launched.RequestId, out var tcs))
                {
                    tcs.TrySetResult(launched.Success ? launched.Pid : null);
                }
                break;

            case "REQUEST_SUPPORT":
                var supportData = msg.GetPayload<Dictionary<string, string>>();
                // A null payload or a missing key falls back to an empty description and "medium"
                // impact and urgency.
                var problemMessage = supportData?.GetValueOrDefault("description") ?? "";
                var impact = supportData?.GetValueOrDefault("impact") ?? "medium";
                var urgency = supportData?.GetValueOrDefault("urgency") ?? "medium";
                HandleSupportRequest(problemMessage, impact, urgency);
                break;

            case "RESET_ENROLLMENT":
                HandleResetEnrollment();
                break;

            case "REQUEST_PORTAL_TOKEN":
                _ = RequestPortalTokenAsync();
                break;

            case "GET_CONSENT_HISTORY":
                var historyReq = msg.GetPayload<GetConsentHistoryPayload>();
                // Without a payload or a Limit, ten history entries are requested.
                _ = HandleGetConsentHistoryAsync(historyReq?.Limit ?? 10);
                break;

            // Backup control messages from tray UI
            case "BACKUP_RESUME_REQ":
            case "BACKUP_CANCEL_REQ":
            case "BACKUP_BROWSE_REQ":
            case "BACKUP_PAUSE_REQ":
            case "BACKUP_RUN_NOW_REQ":
            case "BACKUP_SNAPSHOTS_LIST_REQ":
                // The six backup control types are forwarded with the raw payload; the backup
                // component decides what each one means.
                _backup.HandleTrayMessageAsync(msg.Type, msg.Payload);
                break;

            case "BACKUP_RESTORE_REQ":
                var restoreReq = msg.GetPayload<BackupRestoreRequest>();
                if (restoreReq == null) break;
                _backup.HandleTrayUserRestoreAsync(restoreReq);
                break;

            case "BACKUP_SNAPSHOT_MANIFEST_REQ":
                // Tray asks for the manifest of one specific snapshot,
                // identified by its job id.
                var manifestReq = msg.GetPayload<BackupSnapshotManifestRequest>();
                if (manifestReq == null) break;
                _backup.SendSnapshotManifestResponse(manifestReq.JobId);
                break;

            case "PAUSE_AGENT":
                // The paused flag is only set here; BroadcastStatus then pushes Paused=true to
                // every connected tray, not just the sender.
                _paused = true;
                _log.Agent("Agent paused by user");
                BroadcastStatus();
                break;
            case "RESUME_AGENT":
                _paused = false;
                _log.Agent("Agent resumed by user");
                BroadcastStatus();
                break;
            case "RESTART_AGENT":
                _log.Agent("Agent restart requested from tray");
                // Environment.Exit ends the process with exit code 0 at this point, so the break
                // below is never reached.
                Environment.Exit(0); // Service manager will restart
                break;
            case "CHECK_UPDATES":
                _log.Agent("Manual update check from tray");
                // No new check is made: the reply comes from the cached _lastAgentUpdate. It is
                // broadcast to every connected tray, not only to the one that asked.
                if (_lastAgentUpdate is not null)
                    _pipe.Broadcast(IpcMessage.Create("UPDATE_AVAILABLE", new { available = true, current = _agentVersion, latest = _lastAgentUpdate.LatestVersion, notes = _lastAgentUpdate.ReleaseNotes }));
                else
                    _pipe.Broadcast(IpcMessage.Create("UPDATE_AVAILABLE", new { available = false, current = _agentVersion, message = "You are running the latest version" }));
                break;
            case "REQUEST_UPDATE":
                _log.Agent("Update requested from tray");
                // When no update is cached, the request is logged and nothing else happens.
                if (_lastAgentUpdate is not null)
                    _ = Task.Run(async () => { try { await _autoUpdate.CheckAndApply(_lastAgentUpdate); } catch (Exception ex) { _log.Error($"Manual update failed: {ex.Message}"); } });
                break;

            case "CANCEL_SUPPORT_REQUEST":
                _log.Agent("Support request cancelled by user");
                // The server-side cancel runs only when a saved request has a non-empty id and the
                // agent is enrolled. The local state is then cleared. If the cancel call throws,
                // the clear is skipped.
                _ = Task.Run(async () => { try { var rs = CredentialStore.LoadSupportRequestState(); if (rs?.RequestId is { Length: > 0 } rid && _identity != null) await _api.CancelSupportRequest(rid, _identity.AccessToken); CredentialStore.ClearSupportRequestState(); } catch (Exception ex) { _log.Error($"Cancel support request: {ex.Message}"); } });
                break;

            case "GENERATE_DIAGNOSTICS":
                // The bundle path is broadcast so any connected tray can show where the
                // diagnostics were written.
                _ = Task.Run(() => { try { var p = DiagnosticBundle.Generate(); _log.Agent($"Diagnostics bundle: {p}"); _pipe.Broadcast(IpcMessage.Create("DIAGNOSTICS_READY", new { path = p })); } catch (Exception ex) { _log.Error($"Diagnostics failed: {ex.Message}"); } });
                break;

            case "GUARD_CONFIG_UPDATE":
                HandleGuardConfigUpdate(msg);
                break;

            case "GUARD_RESUME":
                var resumePayload = msg.GetPayload<Dictionary<string, JsonElement>>();
                // The pid is read as an Int32 from the "pid" key. If the key is absent or the
                // guard is null, nothing happens.
                if (resumePayload?.TryGetValue("pid", out var resumePidEl) == true && resumePidEl.TryGetInt32(out var resumePid))
                    _guard?.HandleResume(resumePid);
                break;

            case "GUARD_KILL":
                var killPayload = msg.GetPayload<Dictionary<string, JsonElement>>();
                if (killPayload?.TryGetValue("pid", out var killPidEl) == true && killPidEl.TryGetInt32(out var killPid))
                    _guard?.HandleKill(killPid);
                break;

            // ── Patch Management IPC ──

            case "PATCH_DEFER_REBOOT":
                var deferPayload = msg.GetPayload<PatchDeferRebootPayload>();
                if (deferPayload is null) break;
                // The deferral length comes straight from the payload; any range checks belong to
                // the patch manager.
                _patchManager.DeferReboot(deferPayload.DeferHours);
                break;

            case "PATCH_REBOOT_NOW":
                _patchManager.ExecuteReboot();
                break;

            case "PATCH_INSTALL_NOW":
                // The install and the scan are pushed onto the thread pool so the pipe handler is
                // not held up by them.
                _ = Task.Run(() => _patchManager.TriggerInstall(null));
                break;

            case "PATCH_SCAN_NOW":
                _ = Task.Run(() => _patchManager.TriggerScan());
                break;

            case "PATCH_CANCEL_INSTALL":
                _patchManager.CancelInstall();
                break;

            // ── Policy Override IPC ──
            case "SET_POLICY_OVERRIDE":
                var overridePayload = msg.GetPayload<SetPolicyOverridePayload>();
                if (overridePayload == null || string.IsNullOrEmpty(overridePayload.Mode)) break;
                // If no server policy has arrived, or it has no security config, a local override
                // is allowed.
                var allowOverride = _currentRemoteAccessPolicy?.SecurityConfig?.AllowLocalOverride ?? true;
                if (!allowOverride)
                {
                    _log.Agent("[Policy] Local override rejected — server policy disallows it");
                    // A rejection replies only to the requesting tray, with the unchanged policy
                    // status.
                    _pipe.Send(client, IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                    break;
                }
                // SetByUser is the account this process runs under, read from
                // Environment.UserName. SetAt is a UTC round-trip ("O") timestamp.
                var overrideData = new PolicyOverrideData
                {
                    OverrideActive = true,
                    Mode = overridePayload.Mode,
                    SetByUser = Environment.UserName,
                    SetByUserId = "",
                    SetAt = DateTime.UtcNow.ToString("O"),
                    Reason = overridePayload.Reason,
                    ExpiresAt = overridePayload.ExpiresAt,
                };
                LocalPolicyOverride.Save(overrideData);
                _log.Agent($"[Policy] Local override set: mode={overridePayload.Mode} reason={overridePayload.Reason ?? "null"} expires={overridePayload.ExpiresAt ?? "never"}");
                // The new status is broadcast, so every connected tray sees the override and not
                // just the one that set it.
                _pipe.Broadcast(IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                break;

            case "CLEAR_POLICY_OVERRIDE":
                // The clear notice names "user" as the cause, so the tray can tell it apart from
                // the server-forced clear in ApplyRemoteAccessPolicy.
                LocalPolicyOverride.Clear();
                _log.Agent("[Policy] Local override cleared by user");
                _pipe.Broadcast(IpcMessage.Create("POLICY_OVERRIDE_CLEARED", new PolicyOverrideClearedPayload { ForcedBy = "user" }));
                _pipe.Broadcast(IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                break;

            case "GET_CURRENT_POLICY":
                _pipe.Send(client, IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                break;
        }
    }

    /// <summary>
    /// Builds the tray status from cached fields only, with no collection of its own. A missing
    /// identity, security snapshot or patch report yields empty or false values instead of failing.
    /// </summary>
    private StatusPayload BuildStatus()
    {
        // ThreatStatus is "protected" when both antivirus and firewall are
        // active, "warning" otherwise, and "unknown" before the first
        // security snapshot.
        var threatStatus = "unknown";
        if (_lastSecurity is not null)
        {
            // Worked example: Defender off but AntivirusStatus "x" still counts as antivirus. With
            // the firewall on the result is "protected"; with the firewall off it is "warning".
            bool hasAv = _lastSecurity.DefenderEnabled || _lastSecurity.AntivirusStatus != "none";
            bool hasFw = _lastSecurity.FirewallEnabled;
            threatStatus = (hasAv && hasFw) ? "protected" : "warning";
        }
        // LastHeartbeat is null until a heartbeat has been recorded. The "Z" in its format string
        // is a literal, appended whatever the value's Kind. PendingPatches is null without a
        // report and lists "KB — Title", or the title alone when the KB is empty. Uptime is cut to
        // whole seconds.
        return new StatusPayload
        {
            Enrolled = _identity != null,
            AgentId = _identity?.AgentId ?? "",
            ServerUrl = CredentialStore.GetControlPlaneUrl(),
            AgentVersion = _agentVersion,
            LastHeartbeat = _lastHeartbeat > DateTime.MinValue ? _lastHeartbeat.ToString("yyyy-MM-ddTHH:mm:ssZ") : null,
            CpuPercent = _lastCpu,
            MemoryPercent = _lastMem,
            DiskWorstPercent = _lastDiskPct,
            SecurityStatus = threatStatus,
            AvProduct = _lastSecurity?.AntivirusStatus ?? "",
            AvEnabled = _lastSecurity?.DefenderEnabled ?? false,
            FirewallEnabled = _lastSecurity?.FirewallEnabled ?? false,
            PendingPatchCount = _lastPatchReport?.Patches.Count ?? 0,
            PendingPatches = _lastPatchReport?.Patches.Select(p => !string.IsNullOrEmpty(p.Kb) ? $"{p.Kb} — {p.Title}" : p.Title).ToList(),
            PendingReboot = _lastPatchReport?.PendingReboot ?? false,
            BackupStatus = _backup.CurrentStatus,
            LastBackup = _backup.LastCompletedAt,
            BackupRunningJobId = _backup.ActiveJobId,
            BackupNextScheduled = _backup.NextRunAt,
            BackupEngineVersion = _backup.EngineVersion,
            BackupDatabases = _backup.DiscoveredDatabases,
            GuardEnabled = _guard?.Config.Enabled ?? false,
            GuardStatus = _guard?.GetStatus()?.Status,
            GuardEventsCount = _guard?.GetStatus()?.EventsLast5Min ?? 0,
            Paused = _paused,
            ServiceUptimeSeconds = (long)(DateTime.UtcNow - _serviceStartTime).TotalSeconds
        };
    }

    /// <summary>
    /// Goes to all connected trays, unlike the per-client Send used for replays.
    /// </summary>
    private void BroadcastStatus()
    {
        _pipe.Broadcast(IpcMessage.Create("STATUS_UPDATE", BuildStatus()));
    }

    /// <summary>
    /// When a local wait for this session is pending, the answer completes that wait, and
    /// TrySetResult ignores any second answer. Otherwise the answer goes to the server as ALLOWED
    /// or DENIED on a background task. When not enrolled and nothing is waiting, it is only logged.
    /// </summary>
    private void HandleConsentResponse(ConsentResponsePayload consent)
    {
        _log.Agent($"Consent for session {consent.SessionId}: {(consent.Allowed ? "ALLOWED" : "DENIED")}");
        if (_pendingConsents.TryGetValue(consent.SessionId, out var tcs))
        {
            tcs.TrySetResult(consent.Allowed);
        }
        else if (_identity != null)
        {
            _ = Task.Run(async () => { try { await _api.SendConsent(_identity.AgentId, _identity.AccessToken, consent.SessionId, consent.Allowed ? "ALLOWED" : "DENIED"); } catch (Exception ex) { _log.Error($"Failed to send consent: {ex.Message}"); } });
        }
    }

    /// <summary>
    /// Beyond the log line, this does nothing while unenrolled.
    /// </summary>
    private void HandleSupportRequest(string problemMessage = "", string impact = "medium", string urgency = "medium")
    {
        _log.Agent($"User requested remote support via tray: {(string.IsNullOrEmpty(problemMessage) ? "(no description)" : problemMessage)} (impact={impact}, urgency={urgency})");
        if (_identity is not null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var reply = await _api.RequestRemoteSupport(_identity.AgentId, _identity.AccessToken, problemMessage, impact, urgency);
                    // Local state is saved only when the server returns a body. The state starts
                    // as PENDING with a local (non-UTC) time. A missing requestId leaves RequestId
                    // at its default, and CANCEL_SUPPORT_REQUEST then skips the server cancel.
                    if (reply.HasValue)
                    {
                        var jr = reply.Value;
                        var state = new SupportRequestState { RequestedAt = DateTime.Now, Status = "PENDING" };
                        if (jr.TryGetProperty("requestId", out var reqId)) state.RequestId = reqId.GetString() ?? "";
                        if (jr.TryGetProperty("ticketId", out var tickId)) state.TicketId = tickId.GetString();
                        CredentialStore.SaveSupportRequestState(state);
                    }
                }
                catch (Exception ex) { _log.Error($"Support request failed: {ex.Message}"); }
            });
        }
    }

    /// <summary>
    /// Each phase reaches every connected tray, so a tray that did not start the enrollment also
    /// sees its progress.
    /// </summary>
    private void BroadcastEnrollPhase(string phase, string? message = null)
        => _pipe.Broadcast(IpcMessage.Create("ENROLL_STATUS_UPDATE", new EnrollStatusUpdatePayload { Phase = phase, Message = message }));

    /// <summary>
    /// Enrolls with the code the tray sent and reports each phase back; a code waiting for review
    /// is polled until the administrator decides. Once ENROLLED, WaitForEnrollment starts monitoring.
    /// </summary>
    private void HandleEnrollRequest(EnrollRequestPayload req)
    {
        // An enrolled agent answers ALREADY_ENROLLED at once and never starts a second enrollment.
        if (_identity is not null)
        {
            BroadcastEnrollPhase("ALREADY_ENROLLED");
            return;
        }
        // The lock guards the in-flight flag. A request arriving while another is running is
        // dropped with only a log line and no phase broadcast.
        lock (_enrollmentLock)
        {
            if (_enrollmentInFlight)
            {
                _log.Agent("[Enroll] Request ignored — an enrollment is already in flight");
                return;
            }
            _enrollmentInFlight = true;
        }
        BroadcastEnrollPhase("REQUEST_SUBMITTED");
        _ = Task.Run(async () =>
        {
            string phase = "ERROR";
            string? message = null;
            try
            {
                // A blank custom URL becomes null and is passed through as "no custom server".
                var url = string.IsNullOrWhiteSpace(req.CustomServerUrl) ? null : req.CustomServerUrl;
                var manager = new EnrollmentManager(_api);
                // The tray's reported version is used when present; otherwise the service sends
                // its own.
                var response = await manager.Enroll(req.Code, string.IsNullOrEmpty(req.AgentVersion) ? _agentVersion : req.AgentVersion, url);
                phase = response?.Status ?? "ERROR";
                // The message is the server's Message, falling back to its Status text; it is null
                // when there was no response.
                message = response is null ? null : response.Message ?? response.Status;
                // PENDING_REVIEW is broadcast first. If approval does not come through, one more
                // status poll finds the final state, for example REJECTED or EXPIRED.
                if (phase == "PENDING_REVIEW" && !string.IsNullOrEmpty(response!.EnrollmentId))
                {
                    BroadcastEnrollPhase(phase);
                    phase = await manager.WaitForApproval(response.EnrollmentId, CancellationToken.None, url)
                        ? "ENROLLED"
                        : (await _api.PollEnrollmentStatus(response.EnrollmentId, url))?.Status ?? "ERROR";
                }
                // The identity is read back from the credential store instead of being taken from
                // the response. If the store returns null, the agent stays unenrolled.
                if (phase == "ENROLLED") _identity = CredentialStore.Load();
            }
            catch (Exception ex)
            {
                _log.Error($"[Enroll] enrollment failed: {ex.Message}");
                phase = "ERROR";
                message = ex.Message;
            }
            finally
            {
                // The flag is cleared in finally, before the final broadcast, so a failed attempt
                // never blocks later requests.
                lock (_enrollmentLock) _enrollmentInFlight = false;
            }
            // Any other status becomes ERROR. Worked example: PENDING_REVIEW with an empty
            // EnrollmentId skips the approval wait and ends here as ERROR.
            if (phase is not ("ENROLLED" or "ALREADY_ENROLLED" or "REJECTED" or "EXPIRED")) phase = "ERROR";
            // Only ERROR carries a message to the tray; every other final phase is sent without
            // one.
            BroadcastEnrollPhase(phase, phase == "ERROR" ? message : null);
        });
    }

    /// <summary>
    /// Forgets the agent's credentials and drops back to the unenrolled state: NATS and the token
    /// managers stop, and heartbeats stay silent until the next enrollment sets an identity.
    /// </summary>
    private void HandleResetEnrollment()
    {
        _log.Agent("Enrollment reset requested from tray");
        try
        {
            // A failed delete is logged, but the reset still goes on, so the in-memory identity is
            // cleared either way.
            CredentialStore.Delete();
            (_bootstrapStore ?? new BootstrapCredentialsStore(Constants.BootstrapPath)).Delete();
        }
        catch (Exception ex) { _log.Error($"[Enroll] credential delete failed: {ex.Message}"); }
        _identity = null;
        // Each manager is stopped and disposed in its own try, so a failure in one does not keep
        // the other from being released.
        try { _accessTokenManager?.Stop(); _accessTokenManager?.Dispose(); } catch { /* ignore */ }
        try { _bootstrapRotationManager?.Stop(); _bootstrapRotationManager?.Dispose(); } catch { /* ignore */ }
        _accessTokenManager = null;
        _bootstrapRotationManager = null;
        // The NATS shutdown is not awaited, so the status broadcast below does not wait for it.
        _ = StopNatsTransport();
        // The broadcast shows Enrolled=false and an empty AgentId to every tray.
        BroadcastStatus();
    }

    /// <summary>The guard re-reads its stored config; the keys decide how the change is applied.</summary>
    private void HandleGuardConfigUpdate(IpcMessage msg)
    {
        var changes = msg.GetPayload<Dictionary<string, object>>();
        // Without a payload or a guard instance the update is ignored with no reply.
        if (changes is null || _guard is null) return;
        try
        {
            _guard.ApplyConfigUpdate(changes);
            _log.Agent($"[Guard] Config updated from tray: {string.Join(",", changes.Keys)}");
            // The guard's status after the update is broadcast, so every tray shows the applied
            // configuration.
            _pipe.Broadcast(IpcMessage.Create("GUARD_CONFIG_UPDATED", _guard.GetStatus()));
        }
        catch (Exception ex) { _log.Error($"[Guard] config update failed: {ex.Message}"); }
    }

    /// <summary>
    /// Stores the server's remote access policy and its emergency override, carries out its
    /// one-shot clear flags, and tells the tray the resulting policy status.
    /// </summary>
    private void ApplyRemoteAccessPolicy(RemoteAccessPolicyPayload policy, string source)
    {
        _currentRemoteAccessPolicy = policy;
        // A payload with an override keeps it only while Active; an inactive one clears it. A
        // payload with no override leaves the previous one in place.
        if (policy.EmergencyOverride is { } emergency)
            _currentEmergencyOverride = emergency.Active ? emergency : null;
        _log.Agent($"[Policy] Remote access policy from {source}: desktop={policy.DesktopAccess} terminal={policy.TerminalAccess} emergency={_currentEmergencyOverride is not null}");
        // Both clear flags act each time a policy carrying them is applied, and each broadcasts
        // its own notice before the final status.
        if (policy.ClearLocalOverride)
        {
            LocalPolicyOverride.Clear();
            _pipe.Broadcast(IpcMessage.Create("POLICY_OVERRIDE_CLEARED", new PolicyOverrideClearedPayload { ForcedBy = "server" }));
        }
        if (policy.ClearConsentPreferences)
        {
            ConsentPreferences.Clear();
            _pipe.Broadcast(IpcMessage.Create("CONSENT_PREFS_CLEARED", new { }));
        }
        _pipe.Broadcast(IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
    }

    /// <summary>
    /// The server policy with the current emergency override, the local override and a summary of
    /// the remembered consent choices; an active local override decides the effective mode.
    /// </summary>
    internal PolicyStatusPayload BuildPolicyStatus()
    {
        var local = LocalPolicyOverride.Load();
        var prefs = ConsentPreferences.Load();
        // When no server policy has arrived but an emergency override is held, an empty policy
        // object is made just to carry it.
        var server = _currentRemoteAccessPolicy ?? (_currentEmergencyOverride is null ? null : new RemoteAccessPolicyPayload());
        // When a server policy exists, this assignment writes onto the cached
        // _currentRemoteAccessPolicy object itself, not onto a copy.
        if (server is not null) server.EmergencyOverride = _currentEmergencyOverride;
        // Worked example: an override with OverrideActive true but an empty Mode is ignored, and
        // the mode falls to the server's DesktopAccess. With no server policy either, the mode is
        // "ASK".
        return new PolicyStatusPayload
        {
            EffectiveMode = local is { OverrideActive: true, Mode.Length: > 0 } ? local.Mode : server?.DesktopAccess ?? "ASK",
            ServerPolicy = server,
            LocalOverride = local,
            ConsentPreferences = new ConsentPreferenceSummary
            {
                AllowedOperatorCount = prefs.AllowedOperators.Count,
                RememberedSessionTypes = prefs.RememberSessionType.Keys.ToList(),
            },
        };
    }
}
