using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;
using Microsoft.Extensions.Hosting;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    /// <summary>
    /// Does nothing until an identity exists, so no heartbeat goes out before enrollment. Every
    /// failure is swallowed, so one bad tick never stops the worker loop.
    /// </summary>
    private async Task SendHeartbeat(HeartbeatLevel level)
    {
        if (_identity is null) return;
        try
        {
            await _heartbeat.SendHeartbeat(_identity, _agentVersion, level);
            // Stamped only after the send succeeds. If metric collection then throws, the outer
            // catch keeps the new timestamp and the previous metric values.
            _lastHeartbeat = DateTime.UtcNow;

            // Light metrics always refresh (sent with every heartbeat level).
            var lm = AlriVio.Agent.Common.Collectors.SystemInfoCollector.CollectLightMetrics();
            _lastCpu = lm.CpuUsagePercent;
            _lastMem = lm.MemoryUsagePercent;
            _lastDiskPct = lm.DiskWorstPct;

            // Security state is collected only at Normal level and above. If that collection
            // fails, the last good _lastSecurity stays in place.
            if (level >= HeartbeatLevel.Normal)
            {
                try { _lastSecurity = AlriVio.Agent.Common.Collectors.SecurityCollector.CollectSecurityState(); }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Routes a WS-pushed command from the control plane to the right handler.
    /// All handlers run on the worker thread and may execute blocking work; long
    /// operations should fork via Task.Run inside the handler.
    /// </summary>
    private async Task HandleWsCommand(string type, JsonElement root, CancellationToken ct)
    {
        // Unrecognised command types fall through with no log and no error.
        switch (type)
        {
            case "heartbeat_response":
                await ProcessHeartbeatWsResponse(root);
                break;
            case "cmd_update":
                await HandleCmdUpdate(root);
                break;
            case "cmd_session_available":
                await HandleCmdSessionAvailable(root);
                break;
            case "cmd_session_terminate":
                await HandleCmdSessionTerminate(root);
                break;
            case "cmd_restart":
                // Service self-exits — the Windows Service Recovery action
                // (configured by the installer) restarts it cleanly.
                _log.Agent("Restart command received via WS");
                // Non-zero exit code with no graceful host shutdown, so the service recovery
                // action named above treats it as a failure and restarts it.
                Environment.Exit(1);
                break;
            case "cmd_uninstall":
                // Invoke the elevated NSIS Uninstall.exe silently. It kills the
                // service process itself when it tears down the InstallDir, so
                // we do NOT self-exit here — doing so would race the uninstaller
                // and leave mid-delete file locks that trip the orphan-dir problem.
                _log.Agent("Uninstall command received via WS — running NSIS Uninstall.exe silently");
                // Deliberately no Environment.Exit after this call (see above).
                HandleCmdUninstall();
                break;
            case "cmd_config_push":
                HandleCmdConfigPush(root);
                break;
            case "cmd_poll_scripts":
                // MinValue makes any elapsed-time check against the cooldown pass, so PollScripts
                // runs at once.
                _lastScriptPoll = DateTime.MinValue; // bypass the poll cooldown
                await PollScripts();
                break;
            case "cmd_recording_notify":
                HandleCmdRecordingNotify(root);
                break;
            case "cmd_backup_start":
                await _backup.HandleStartAsync(root, ct);
                break;
            case "cmd_backup_cancel":
                await _backup.HandleCancelAsync(root, ct);
                break;
            case "cmd_backup_config_push":
                await _backup.HandleConfigPushAsync(root, ct);
                break;
            case "cmd_backup_restore":
                await _backup.HandleRestoreAsync(root, ct);
                break;
            case "cmd_backup_verify":
                await _backup.HandleVerifyAsync(root, ct);
                break;
            case "cmd_backup_test_storage":
                await _backup.HandleTestStorageAsync(root, ct);
                break;
            case "cmd_patch_scan":
                // Fire-and-forget. The token only stops the task from starting and is not passed
                // into TriggerScan.
                _ = Task.Run(() => _patchManager.TriggerScan(), ct);
                break;
            case "cmd_patch_install":
            {
                // GetProperty throws if payload or kbs is missing. There is no try here, so the
                // exception reaches the caller of HandleWsCommand. Entries that are not strings
                // throw too, and JSON nulls become null items in the list.
                var kbs = root.GetProperty("payload").GetProperty("kbs").EnumerateArray()
                              .Select(e => e.GetString()).ToList();
                // Runs in the background, so this handler returns before any install work starts.
                _ = Task.Run(() => _patchManager.TriggerInstall(kbs), ct);
                break;
            }
            case "cmd_patch_approve":
            {
                var kbs = root.GetProperty("payload").GetProperty("kbs").EnumerateArray()
                              .Select(e => e.GetString()).ToList();
                // Applied synchronously, unlike scan and install.
                _patchManager.AddApprovedKbs(kbs);
                break;
            }
            case "cmd_patch_cancel":
                _patchManager.CancelInstall();
                break;
        }
    }

    /// <summary>
    /// Extracts heartbeat-piggybacked fields (e.g. a queued agent update) and routes
    /// them through the same handlers as their WS counterparts.
    /// </summary>
    private async Task ProcessHeartbeatWsResponse(JsonElement root)
    {
        try
        {
            // A response without a payload is ignored. Each section below checks for its own
            // property, so one missing field does not skip the others.
            if (!root.TryGetProperty("payload", out var payload)) return;
            // Apply the fetched patch policy if present — keeps the agent's
            // download target in sync when the admin switches the policy.
            if (payload.TryGetProperty("patchPolicy", out var pp) && pp.ValueKind == JsonValueKind.Object)
                _patchManager.ApplyPolicy(pp);

            // Malformed guard policy is dropped silently and the previous policy stays applied.
            if (payload.TryGetProperty("guardPolicy", out var gp) && gp.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    var p = JsonSerializer.Deserialize<GuardPolicyResponse>(gp.GetRawText());
                    if (p is not null) ApplyGuardPolicy(p);
                }
                catch { }
            }
            if (payload.TryGetProperty("agentUpdate", out var upd) && upd.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    var updateInfo = JsonSerializer.Deserialize<AgentUpdateInfo>(upd.GetRawText());
                    // Stored before CheckAndApply, so it stays recorded even if applying the
                    // update throws.
                    _lastAgentUpdate = updateInfo; // store for heartbeat response check
                    await _autoUpdate.CheckAndApply(updateInfo);
                }
                catch (Exception ex) { _log.Error("Auto-update from heartbeat failed: " + ex.Message); }
            }
            // Skipped entirely until an identity exists.
            if (payload.TryGetProperty("activeToolsSessions", out var pts)
                && pts.ValueKind == JsonValueKind.Array
                && _identity is not null)
            {
                var controlPlaneUrl = CredentialStore.GetControlPlaneUrl();
                foreach (var ts in pts.EnumerateArray())
                {
                    var sessionId = ts.TryGetProperty("id", out var tsidProp)
                        ? tsidProp.GetString() : null;
                    // Entries without an id are skipped. A failed push is logged and the loop
                    // moves on to the remaining sessions.
                    if (sessionId is null) continue;
                    try { await _terminal.HandlePushedSession(sessionId, _identity.AgentId, _identity.AccessToken, controlPlaneUrl); }
                    catch (Exception ex) { _log.Error($"Terminal session {sessionId} push failed: {ex.Message}"); }
                }
            }
            // "Request Support" enforcement — server returns the
            // current UNRESOLVED request for this agent (or null if none/ended).
            // Drives the sticky PENDING popup + TAKEN notification delivery.
            if (payload.TryGetProperty("supportRequest", out var srq) && srq.ValueKind == JsonValueKind.Object)
            {
                var srStatus = srq.TryGetProperty("status", out var srStatusP) ? srStatusP.GetString() : null;
                var srTakenBy = srq.TryGetProperty("takenByName", out var srTakenByP) ? srTakenByP.GetString()?.Trim() : null;
                // A missing or non-numeric value becomes 0. Below, 0 means "leave the stored value
                // alone".
                var srSla = srq.TryGetProperty("slaResponseMinutes", out var srSlaP) && srSlaP.ValueKind == JsonValueKind.Number ? srSlaP.GetInt32() : 0;
                var srTicketSeq = srq.TryGetProperty("ticketSeq", out var srTicketSeqP) && srTicketSeqP.ValueKind == JsonValueKind.Number ? srTicketSeqP.GetInt32() : 0;
                _log.Agent($"[SupportRequest] Heartbeat sync: status={srStatus} takenBy={srTakenBy ?? "null"} sla={srSla} ticket=#{srTicketSeq}");
                // The tray notification fires only on the transition into TAKEN. Saving TAKEN
                // locally is what suppresses it on the next heartbeat.
                if (srStatus == "TAKEN")
                {
                    // Only emit TAKEN once — if local state already says TAKEN,
                    // don't spam the tray (which would also spam the OS notification).
                    var localState = CredentialStore.LoadSupportRequestState();
                    var alreadyTaken = localState?.Status == "TAKEN";
                    if (!alreadyTaken)
                    {
                        _log.Agent($"[SupportRequest] TAKEN by {srTakenBy ?? "technician"} ticket=#{srTicketSeq} — broadcasting to tray (localState={localState?.Status ?? "null"})");
                        _pipe.Broadcast(IpcMessage.Create("SUPPORT_REQUEST_TAKEN", new { takenByName = srTakenBy ?? "A technician", ticketSeq = srTicketSeq }));
                        // Keeps the stored SLA and other fields and overwrites only status, name
                        // and ticket. A null takenByName is stored as null here, while the tray
                        // text falls back to "A technician".
                        var srState = localState ?? new SupportRequestState();
                        srState.Status = "TAKEN";
                        srState.TakenByName = srTakenBy;
                        srState.TicketSeq = srTicketSeq;
                        CredentialStore.SaveSupportRequestState(srState);
                    }
                }
                else if (!string.IsNullOrEmpty(srStatus))
                {
                    // Regular update (PENDING with a fresh SLA, etc.) — forward so
                    // the tray can refresh the countdown / timeline panel if open.
                    // Include takenByName + ticketSeq so the tray panel can auto-open
                    // on PENDING with ticket identity intact.
                    _pipe.Broadcast(IpcMessage.Create("SUPPORT_REQUEST_STATUS", new { status = srStatus, slaResponseMinutes = srSla, takenByName = srTakenBy, ticketSeq = srTicketSeq }));
                    var srState = CredentialStore.LoadSupportRequestState() ?? new SupportRequestState();
                    srState.Status = srStatus;
                    // Zero or empty values from the server never clear a previously stored SLA,
                    // name or ticket number. Example: sla=0 keeps an earlier stored 30.
                    if (srSla > 0) srState.SlaResponseMinutes = srSla;
                    if (!string.IsNullOrEmpty(srTakenBy)) srState.TakenByName = srTakenBy;
                    if (srTicketSeq > 0) srState.TicketSeq = srTicketSeq;
                    CredentialStore.SaveSupportRequestState(srState);
                }
            }
            else if (payload.TryGetProperty("supportRequest", out var srqNull) && srqNull.ValueKind == JsonValueKind.Null)
            {
                // Server says no UNRESOLVED request for us. If local state still says
                // PENDING, the request may have been resolved externally — log it.
                var localState = CredentialStore.LoadSupportRequestState();
                if (localState?.Status == "PENDING")
                    _log.Agent("[SupportRequest] Server has no active request but local state is PENDING — might be resolved externally");
            }
            if (payload.TryGetProperty("remoteAccessPolicy", out var rap) && rap.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    var policy = JsonSerializer.Deserialize<RemoteAccessPolicyPayload>(rap.GetRawText());
                    if (policy is not null) ApplyRemoteAccessPolicy(policy, "heartbeat_response");
                }
                catch (Exception ex) { _log.Error("remoteAccessPolicy parse failed: " + ex.Message); }
            }
        }
        catch (Exception ex) { _log.Error("ProcessHeartbeatWsResponse error: " + ex.Message); }
    }

    // ---- WS-pushed command handlers ----

    private async Task HandleCmdUpdate(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("payload", out var p)) return;
            var info = new AgentUpdateInfo
            {
                UpdateId      = p.TryGetProperty("updateId",      out var uid) ? uid.GetString() : null,
                LatestVersion = p.TryGetProperty("latestVersion", out var v)   ? v.GetString()   : null,
                DownloadUrl   = p.TryGetProperty("downloadUrl",   out var url) ? url.GetString() : null,
                Sha256        = p.TryGetProperty("sha256",        out var s)   ? s.GetString()   : null,
                ReleaseNotes  = p.TryGetProperty("releaseNotes",  out var rn)  ? rn.GetString()  : null,
                Channel       = p.TryGetProperty("channel",       out var ch)  ? ch.GetString()  : null,
                RolloutPct    = p.TryGetProperty("rolloutPct",    out var rp) && rp.ValueKind == JsonValueKind.Number ? rp.GetInt32() : null,
            };
            // Every field is optional and null when absent. rolloutPct that is not a number
            // becomes null rather than throwing.
            _log.Agent($"[CmdUpdate] Server triggered update to v{info.LatestVersion}");
            await _autoUpdate.CheckAndApply(info);
        }
        catch (Exception ex) { _log.Error("HandleCmdUpdate error: " + ex.Message); }
    }

    private async Task HandleCmdSessionAvailable(JsonElement root)
    {
        // Without an identity the push is ignored completely, and no tray badge is shown either.
        if (_identity is null) return;
        try
        {
            if (!root.TryGetProperty("payload", out var p)) return;
            var sessionId = p.TryGetProperty("sessionId", out var sidProp) ? sidProp.GetString() : null;
            if (sessionId is null) return;
            var sessionType = p.TryGetProperty("sessionType", out var stProp) ? stProp.GetString() : null;

            // Broadcast ACTIVE_SESSION start to tray so the badge appears.
            BroadcastActiveSessionStart(sessionId, sessionType, p);

            // Any other or missing sessionType falls through to the TOOLS path below.
            if (sessionType == "MSPREMOTEX" || sessionType == "WEBRTC")
            {
                _log.Agent($"[CmdSession] MSPREMOTEX session {sessionId} available via WS push");
                // Consent gate: HandleWebRtcSession runs only AFTER the
                // operator is granted permission via the 65s popup OR a local policy/
                // preference allows it OR an emergency override is active.
                string? consentMode = null;
                if (p.TryGetProperty("policy", out var polForConsent)
                    && polForConsent.TryGetProperty("requireConsent", out var rcForConsent)
                    && rcForConsent.ValueKind == JsonValueKind.True)
                {
                    // Only a literal JSON true sets this. GateOrStartSessionAsync repeats the same
                    // check on the payload, so the result is the same when this is null.
                    consentMode = "REQUIRED"; // server policy demands consent
                }
                await GateOrStartSessionAsync(sessionId, p, consentMode);
                return;
            }

            // TOOLS path: pass the WS session ID
            var controlPlaneUrl = CredentialStore.GetControlPlaneUrl();
            _log.Agent($"[CmdSession] TOOLS session {sessionId} available via WS push");
            await _terminal.HandlePushedSession(sessionId, _identity.AgentId, _identity.AccessToken, controlPlaneUrl);
        }
        catch (Exception ex) { _log.Error("HandleCmdSessionAvailable error: " + ex.Message); }
    }

    // ---- Consent gate for remote sessions ----

    /// <summary>Pushes a CONSENT_REQUEST IPC message with parsed operator details.
    /// Called by GateOrStartSessionAsync when local policy does not decide up front.</summary>
    private void BroadcastConsentRequest(string sessionId, JsonElement payload)
    {
        var operatorName = payload.TryGetProperty("operatorName", out var opNameProp) ? opNameProp.GetString() : null;
        var operatorId = payload.TryGetProperty("operatorId", out var opIdProp) ? opIdProp.GetString() : null;
        var sessionType = payload.TryGetProperty("sessionType", out var stProp) ? stProp.GetString() : null;
        // Only a JSON true counts. A missing field, a string "true" or a 1 all mean false.
        bool recordingEnabled = false;
        if (payload.TryGetProperty("recordingEnabled", out var recProp) && recProp.ValueKind == JsonValueKind.True)
            recordingEnabled = true;
        var consentPayload = new ConsentRequestPayload
        {
            SessionId = sessionId,
            OperatorName = operatorName ?? "Unknown",
            SessionType = sessionType ?? "REMOTE_DESKTOP",
            OperatorId = operatorId,
            RecordingEnabled = recordingEnabled,
        };
        _log.Agent($"[ConsentGate] Broadcasting CONSENT_REQUEST for session={sessionId} operator={consentPayload.OperatorName}");
        _pipe.Broadcast(IpcMessage.Create("CONSENT_REQUEST", consentPayload));
    }

    /// <summary>
    /// Gate-or-start helper used by HandleCmdSessionAvailable. Decides whether
    /// the operator's session should be blocked behind a user consent prompt.
    ///   - Emergency override active   → bypass entirely (incident response)
    ///   - Local policy ASK_ALL        → prompt
    ///   - Server requireConsent flag  → prompt
    ///   - ConsentPreferences match    → auto-allow silently
    ///   - Otherwise                   → prompt, wait up to 65s, default DENIED
    /// On consent ALLOWED or NotRequired, calls HandleWebRtcSession.
    /// </summary>
    private async Task GateOrStartSessionAsync(string sessionId, JsonElement payload, string? consentMode = null)
    {
        // Emergency override — bypass gate for investigation
        if (_currentEmergencyOverride?.Active == true)
        {
            _log.Agent($"[ConsentGate] Emergency override active — skip consent for {sessionId}");
            await HandleWebRtcSession(sessionId, payload);
            return;
        }

        var localOverride = LocalPolicyOverride.Load();
        // Local ASK_ALL applies only while the override is active. It also disables the preference
        // auto-allow below, so every session prompts.
        var localAskAll = localOverride?.OverrideActive == true && localOverride.Mode == "ASK_ALL";
        var serverRequiresConsent = consentMode == "REQUIRED";

        if (!serverRequiresConsent && payload.TryGetProperty("policy", out var polForConsent)
            && polForConsent.TryGetProperty("requireConsent", out var rcForConsent)
            && rcForConsent.ValueKind == JsonValueKind.True)
        {
            serverRequiresConsent = true;
        }

        // The session starts with no prompt only when neither the local ASK_ALL override nor the
        // server flag demands consent.
        if (!localAskAll && !serverRequiresConsent)
        {
            // No consent required — start immediately
            _log.Agent($"[ConsentGate] No consent required for {sessionId} — proceeding");
            await HandleWebRtcSession(sessionId, payload);
            return;
        }

        // Respect per-operator allow-list preferences: if the consent preferences
        // allow this operator for this session type, bypass the consent overlay.
        if (!localAskAll)
        {
            var rdOperatorId = payload.TryGetProperty("operatorId", out var rdOpIdProp) ? rdOpIdProp.GetString() : null;
            // The default applies when the property is absent. A present JSON null gives null,
            // which the ?? below maps back to REMOTE_DESKTOP.
            var rdSessionType = payload.TryGetProperty("sessionType", out var rdStProp) ? rdStProp.GetString() : "REMOTE_DESKTOP";
            if (AlriVio.Agent.Common.ConsentPreferences.ShouldAutoAllow(rdSessionType ?? "REMOTE_DESKTOP", rdOperatorId))
            {
                _log.Agent($"[ConsentGate] Auto-allow via preferences for operator={rdOperatorId} type={rdSessionType}");
                // Best-effort: tell the server the session was allowed so the operator
                // banner shows the correct state. Fire-and-forget; if the POST fails
                // we still proceed with the WebRTC start.
                if (_identity is not null)
                {
                    // Not awaited, so the session starts without waiting on the server. A failure
                    // is only logged.
                    _ = Task.Run(async () =>
                    {
                        try { await _api.SendConsent(_identity.AgentId, _identity.AccessToken, sessionId, "ALLOWED"); }
                        catch (Exception ex) { _log.Error($"[ConsentGate] Auto-allow server notify failed: {ex.Message}"); }
                    });
                }
                await HandleWebRtcSession(sessionId, payload);
                return;
            }
        }

        // Need a decision — wait up to 65s. 65s covers the 60s countdown plus
        // a 5s grace window for the server POST + IPC round-trip.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Keyed by sessionId. A second push for the same id while a prompt is open returns without
        // prompting again. The first gate still decides and starts the session once.
        if (!_pendingConsents.TryAdd(sessionId, tcs))
        {
            // Duplicate session_available for the same sessionId — drop quietly.
            _log.Warning($"[ConsentGate] Duplicate session_available for {sessionId} — already gating, skipping");
            return;
        }

        BroadcastConsentRequest(sessionId, payload);

        bool allowed;
        try
        {
            // The delay is not cancelled when the user answers first. It simply runs to completion
            // unobserved.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(Constants.ConsentServiceGateSeconds));
            var first = await Task.WhenAny(tcs.Task, timeoutTask);
            // Allowed only if the decision arrived before the timeout and was true. A timeout
            // always counts as a denial. Example: no answer at 65 s gives allowed=false.
            allowed = first == tcs.Task && await tcs.Task;
        }
        finally
        {
            // Removed in finally, on both decision and timeout, so a later push with the same id
            // can be gated again. A reply arriving after this point has no entry to complete.
            _pendingConsents.TryRemove(sessionId, out _);
            // Tell the tray UI to dismiss the consent popup so it closes
            // if the timeout fires first.
            try { _pipe.Broadcast(IpcMessage.Create("CONSENT_DISMISS", new { sessionId })); }
            catch (Exception ex) { _log.Warning($"[ConsentGate] Failed to broadcast CONSENT_DISMISS for {sessionId}: {ex.Message}"); }
        }

        if (allowed)
        {
            _log.Agent($"[ConsentGate] User allowed session {sessionId}");
            // Best-effort: notify server we accepted.
            if (_identity is not null)
            {
                _ = Task.Run(async () =>
                {
                    try { await _api.SendConsent(_identity.AgentId, _identity.AccessToken, sessionId, "ALLOWED"); }
                    catch (Exception ex) { _log.Error($"[ConsentGate] ALLOWED server notify failed: {ex.Message}"); }
                });
            }
            await HandleWebRtcSession(sessionId, payload);
        }
        else
        {
            _log.Agent($"[ConsentGate] User denied (or {Constants.ConsentServiceGateSeconds}s timeout) session {sessionId}");
            BroadcastActiveSessionEnd(sessionId);
            // Best-effort: notify server the session was denied.
            if (_identity is not null)
            {
                // Denial sends only the notice. HandleWebRtcSession is never called on this path.
                _ = Task.Run(async () =>
                {
                    try { await _api.SendConsent(_identity.AgentId, _identity.AccessToken, sessionId, "DENIED"); }
                    catch (Exception ex) { _log.Error($"[ConsentGate] DENIED server notify failed: {ex.Message}"); }
                });
            }
        }
    }

    // ---- Active session IPC tracking ----

    /// <summary>
    /// Pushes an ACTIVE_SESSION "started" message to the tray so the badge
    /// appears. The payload carries sessionId/operatorName/startedAt/
    /// recordingEnabled so the tray UI can render the ticket number +
    /// operator name without a second IPC round-trip.
    /// </summary>
    private void BroadcastActiveSessionStart(string sessionId, string? sessionType, JsonElement payload)
    {
        try
        {
            // Extract optional ticket metadata from the session payload's
            // joinTokenHint, a JSON string such as:
            //   { "ticketSeq": 123, "ticketSubject": "...", "showBadge": true }
            int? ticketSeq = null;
            string? ticketSubject = null;
            // The badge defaults to shown when there is no hint, and when the hint is missing
            // showBadge.
            bool showBadge = true;

            if (payload.TryGetProperty("joinTokenHint", out var hintProp)
                && hintProp.ValueKind == JsonValueKind.String)
            {
                try
                {
                    // A JSON null hint string parses as an empty object, so every default
                    // survives. A parse failure is logged and the defaults are kept.
                    using var hintDoc = JsonDocument.Parse(hintProp.GetString() ?? "{}");
                    var hint = hintDoc.RootElement;
                    if (hint.TryGetProperty("ticketSeq", out var tsProp) && tsProp.ValueKind == JsonValueKind.Number)
                        ticketSeq = tsProp.GetInt32();
                    if (hint.TryGetProperty("ticketSubject", out var stProp) && stProp.ValueKind == JsonValueKind.String)
                        ticketSubject = stProp.GetString();
                    if (hint.TryGetProperty("showBadge", out var sbProp))
                        showBadge = sbProp.ValueKind == JsonValueKind.True;
                }
                catch (Exception hintEx) { _log.Warning($"[ActiveSession] joinTokenHint parse failed: {hintEx.Message}"); }
            }

            // The server-pushed remote badge policy is the authoritative source for
            // whether the corner badge should render. The `showBadge` field in
            // joinTokenHint cannot be trusted to suppress the badge on its own, so
            // it is ANDed with the cached pushed policy — either source can disable,
            // and a missing policy leaves the hint's value in effect.
            showBadge = showBadge && (_lastRemoteBadge?.Enabled ?? true);

            var ap = new ActiveSessionPayload
            {
                SessionId = sessionId,
                SessionType = sessionType ?? "UNKNOWN",
                OperatorId = payload.TryGetProperty("operatorId", out var oid) ? oid.GetString() : null,
                OperatorName = payload.TryGetProperty("operatorName", out var oname) ? oname.GetString() : null,
                StartedAt = DateTime.UtcNow.ToString("O"),
                RecordingEnabled = payload.TryGetProperty("recordingEnabled", out var rec) && rec.ValueKind == JsonValueKind.True,
                Ended = false,
                TicketSeq = ticketSeq,
                TicketSubject = ticketSubject,
                ShowBadge = showBadge,
            };
            // Only the most recent session is tracked. A second start replaces the first, and its
            // end message is then ignored.
            _lastActiveSession = ap;
            _pipe.Broadcast(IpcMessage.Create("ACTIVE_SESSION", ap));
            _log.Agent($"[ActiveSession] session={sessionId} type={ap.SessionType} operator={ap.OperatorName ?? "null"} ticket={(ticketSeq?.ToString() ?? "-")} showBadge={showBadge}");
        }
        catch (Exception ex) { _log.Error("BroadcastActiveSessionStart error: " + ex.Message); }
    }

    /// <summary>
    /// Pushes an ACTIVE_SESSION "ended" message to the tray so the badge
    /// hides. Idempotent if called twice or if no session is active.
    /// </summary>
    private void BroadcastActiveSessionEnd(string? sessionId)
    {
        try
        {
            var prev = _lastActiveSession;
            if (prev is null) return;
            // A null or empty id ends whichever session is tracked. A mismatched id is ignored so
            // a stale end cannot hide a newer session's badge.
            if (!string.IsNullOrEmpty(sessionId) && prev.SessionId != sessionId) return;

            // Ticket fields and ShowBadge are not copied and take their defaults in the end
            // message.
            var endedPayload = new ActiveSessionPayload
            {
                SessionId = prev.SessionId,
                SessionType = prev.SessionType,
                OperatorId = prev.OperatorId,
                OperatorName = prev.OperatorName,
                StartedAt = prev.StartedAt,
                RecordingEnabled = prev.RecordingEnabled,
                Ended = true,
            };
            // Cleared before broadcasting, so a repeat call returns early at the null check above.
            _lastActiveSession = null;
            _pipe.Broadcast(IpcMessage.Create("ACTIVE_SESSION", endedPayload));
            _log.Agent($"[ActiveSession] ended session={endedPayload.SessionId}");
        }
        catch (Exception ex) { _log.Error("BroadcastActiveSessionEnd error: " + ex.Message); }
    }
}
