/*
 * Turns commands from the server into local actions: it starts and stops WebRTC remote sessions,
 * applies pushed configuration and policy, relays recording notices and launches the uninstaller.
 * Live remote session managers are held in _activeRemoteSessions, keyed by session id. A manager
 * is registered before it starts and is removed and disposed by whichever path ends it first: the
 * session-ended event, a terminate command or a failed start. Pipe clients are kept current
 * through _pipe.Broadcast, and the latest tabs, badge and recording state is cached in _last*
 * fields. JSON is read field by field with TryGetProperty and defaults. Most handlers log
 * exceptions rather than rethrowing them.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Hosting;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Service.Remote;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    /// <summary>
    /// Builds a session config from payload.agentDispatch plus the top-level operator and access
    /// fields, wraps it in a remote manager with message, log and launch callbacks, and starts it.
    /// This method has no outer try, so a JsonElement of the wrong kind (for example, GetString on
    /// a number) throws out of it before any manager exists.
    /// </summary>
    private async Task HandleWebRtcSession(string sessionId, System.Text.Json.JsonElement payload)
    {
        // A second dispatch for an id that is already registered is dropped, and the running
        // session is left untouched.
        if (_activeRemoteSessions.ContainsKey(sessionId))
        {
            _log.Warning($"[WebRTC] Session {sessionId} already active, ignoring duplicate");
            return;
        }

        // Without agentDispatch no manager can be built, so the end is announced at once rather
        // than leaving the session waiting.
        if (!payload.TryGetProperty("agentDispatch", out var dispatch))
        {
            _log.Error($"[WebRTC] Session {sessionId} missing agentDispatch");
            BroadcastActiveSessionEnd(sessionId);
            return;
        }

        // A missing or null signalingUrl or agentToken becomes an empty string rather than null;
        // nothing here rejects empty values.
        var signalingUrl = dispatch.TryGetProperty("signalingUrl", out var su) ? su.GetString() ?? "" : "";
        var agentToken = dispatch.TryGetProperty("agentToken", out var at) ? at.GetString() ?? "" : "";

        // Parse ICE servers (server-driven)
        var stunServers = new List<string>();
        // Only a JSON array is read; null entries are skipped, while a non-string entry would
        // throw from GetString.
        if (dispatch.TryGetProperty("stunServers", out var stunEl) && stunEl.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var s in stunEl.EnumerateArray())
            {
                var val = s.GetString();
                if (val != null) stunServers.Add(val);
            }
        }
        var turnServers = new List<RemoteTurnServerPayload>();
        // Every array element becomes one TURN entry, even if it has no fields. Urls keeps only
        // non-empty strings, so ["a", null, ""] yields ["a"]. An element that is not an object
        // throws from TryGetProperty.
        if (dispatch.TryGetProperty("turnServers", out var turnEl) && turnEl.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var t in turnEl.EnumerateArray())
            {
                turnServers.Add(new RemoteTurnServerPayload
                {
                    Urls = t.TryGetProperty("urls", out var urlsEl) && urlsEl.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? urlsEl.EnumerateArray().Select(u => u.GetString() ?? "").Where(u => u != "").ToList()
                        : new List<string>(),
                    Username = t.TryGetProperty("username", out var un) ? un.GetString() ?? "" : "",
                    Credential = t.TryGetProperty("credential", out var c) ? c.GetString() ?? "" : "",
                    ExpiresAt = t.TryGetProperty("expiresAt", out var e) ? e.GetString() ?? "" : ""
                });
            }
        }

        // Parse session policy
        RemotePolicyPayload? policy = null;
        if (dispatch.TryGetProperty("policy", out var pol) && pol.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // A malformed policy object is swallowed, and the session starts with Policy left
            // null.
            try { policy = System.Text.Json.JsonSerializer.Deserialize<RemotePolicyPayload>(pol.GetRawText()); } catch { }
        }

        // Parse recording flag
        var recordingEnabled = false;
        // Only the JSON literal true turns recording on; a string "true" or the number 1 leave it
        // off.
        if (dispatch.TryGetProperty("recordingEnabled", out var recEl) && recEl.ValueKind == System.Text.Json.JsonValueKind.True)
            recordingEnabled = true;

        // Parse tenantId for NATS
        var tenantId = "";
        if (dispatch.TryGetProperty("tenantId", out var tidEl) && tidEl.ValueKind == System.Text.Json.JsonValueKind.String)
            tenantId = tidEl.GetString() ?? "";

        // Parse operator name and access mode from dispatch
        var operatorName = payload.TryGetProperty("operatorName", out var opEl) ? opEl.GetString() : null;
        // A missing, non-string or null accessMode becomes FULL_CONTROL. An empty string passes
        // this check, because GetString returns "" rather than null, so the next line catches that
        // case.
        var accessMode = payload.TryGetProperty("accessMode", out var amEl) && amEl.ValueKind == System.Text.Json.JsonValueKind.String
            ? amEl.GetString() ?? "FULL_CONTROL" : "FULL_CONTROL";
        // Fall back to FULL_CONTROL when empty
        if (string.IsNullOrEmpty(accessMode)) accessMode = "FULL_CONTROL";
        // Clipboard and file transfer are allowed by default and are disabled only by an explicit
        // JSON false. For example, a missing key gives !false, which is true; null or the string
        // "false" also allow.
        var allowClipboard = !payload.TryGetProperty("allowClipboard", out var clipEl) || clipEl.ValueKind != System.Text.Json.JsonValueKind.False;
        var allowFileTransfer = !payload.TryGetProperty("allowFileTransfer", out var ftEl) || ftEl.ValueKind != System.Text.Json.JsonValueKind.False;

        // The recording upload URL trims every trailing '/' from the control plane URL before
        // appending the path, so a base ending in "/" does not produce "//". Recording always uses
        // mp4 and reuses agentToken as its upload token.
        var config = new RemoteSessionConfigPayload
        {
            SessionId = sessionId,
            SignalingUrl = signalingUrl,
            AgentToken = agentToken,
            StunServers = stunServers,
            TurnServers = turnServers,
            Policy = policy,
            OperatorName = operatorName,
            AccessMode = accessMode,
            AllowClipboard = allowClipboard,
            AllowFileTransfer = allowFileTransfer,
            Recording = new RemoteRecordingConfigPayload
            {
                Enabled = recordingEnabled,
                Format = "mp4",
                TenantId = tenantId,
                UploadUrl = $"{CredentialStore.GetControlPlaneUrl().TrimEnd('/')}/remote/sessions/{sessionId}/recording",
                UploadToken = agentToken
            }
        };

        // Message callback → publish session errors to NATS and forward messages to the server WS
        Action<string, IpcMessage> peerMsgCallback = (sid, msg) =>
        {
            // Publish session errors to NATS so server/UI react without relying on WS path
            if (msg.Type == "REMOTE_SESSION_ERROR")
            {
                try
                {
                    // GetPayload may return null, and each field then falls back: ENGINE_ERROR,
                    // fatal true and an empty message. The publish task is discarded, so this
                    // catch only sees exceptions raised synchronously. The error is still
                    // forwarded over the WebSocket below as well.
                    var errPayload = msg.GetPayload<RemoteSessionErrorPayload>();
                    _ = NatsEventPublisher.PublishRemoteSessionEventAsync(
                        sid,
                        Alrivio.Agent.V1.RemoteSessionEventType.SessionError,
                        System.Text.Json.JsonSerializer.Serialize(new {
                            is_error = true,
                            code = errPayload?.Code ?? "ENGINE_ERROR",
                            fatal = errPayload?.Fatal ?? true,
                            message = errPayload?.Message ?? ""
                        }));
                }
                catch (Exception natsErr)
                {
                    _log.Error($"[WebRTC] Failed to publish session error for {sid}: {natsErr.Message}");
                }
            }

            // Forward to server WS
            if (_cmdWs?.IsConnected != true) return;
            // Messages are silently dropped while the command socket is disconnected. Each send
            // runs on its own thread-pool task so the callback returns at once, which means two
            // messages sent close together may arrive in either order.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _cmdWs.SendAsync("remote_session_event", new
                    {
                        sessionId = sid,
                        type = msg.Type,
                        payload = msg.Payload
                    });
                }
                catch (Exception ex)
                {
                    _log.Error($"[WebRTC] Failed to forward {msg.Type} for {sid}: {ex.Message}");
                }
            });
        };

        Action<string, string> logCallback = (sid, message) =>
        {
            // The log prefix is the first 8 characters of the id; Math.Min keeps shorter ids such
            // as "abc" from throwing.
            _log.Agent($"[WebRTC:{sid.Substring(0, Math.Min(8, sid.Length))}] {message}");
        };

        // Tray launch callback — service asks the tray to launch the process.
        Func<string, string, Task<int?>> launchCallback = async (exePath, args) =>
        {
            // Returns null when no pipe client is connected or when no reply arrives in time.
            // Otherwise it returns whatever value completes tcs; this method never completes tcs
            // itself, so the only way it finishes is through the _remoteLaunchRequests entry keyed
            // by requestId.
            if (!_pipe.HasClients)
            {
                _log.Agent("[WebRTC] No tray clients connected — cannot launch via tray");
                return null;
            }

            // The "N" format gives 32 hex digits with no hyphens, and the id keeps the first 8 of
            // them.
            var requestId = Guid.NewGuid().ToString("N")[..8];
            var tcs = new TaskCompletionSource<int?>();
            // The entry is registered before the broadcast so that a reply arriving quickly can
            // already find it.
            _remoteLaunchRequests[requestId] = tcs;

            _pipe.Broadcast(IpcMessage.Create("LAUNCH_REMOTE", new LaunchRemotePayload
            {
                RequestId = requestId,
                ExePath = exePath,
                Args = args
            }));

            var timeoutTask = Task.Delay(10_000);
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
            // On timeout the entry is removed, so a reply that arrives later finds nothing to
            // complete.
            if (completedTask == timeoutTask)
            {
                _remoteLaunchRequests.TryRemove(requestId, out _);
                _log.Agent("[WebRTC] Tray launch timeout (10s)");
                return null;
            }

            // tcs.Task has already finished here; awaiting it unwraps the PID, or null.
            return await tcs.Task;
        };

        // The manager also receives the service-wide _natsHeartbeatConn and _natsTenantId, which
        // are separate from the tenantId parsed from the dispatch.
        var mgr = new AlriVioRemoteManager(sessionId, config, peerMsgCallback, logCallback, launchCallback, _natsHeartbeatConn, _natsTenantId);
        mgr.OnSessionEnded += (sid, endedPayload) =>
        {
            // If a terminate command or a failed start has already removed the entry, TryRemove
            // fails and disposal is left to that path. This way the manager is disposed only by
            // whichever path removed it.
            _log.Agent($"[WebRTC] Session {sid} ended: reason={endedPayload.Reason}");
            BroadcastActiveSessionEnd(sid);
            if (_activeRemoteSessions.TryRemove(sid, out var removed))
                removed.Dispose();
        };

        // Notify the tray of the spawned PID so it can wire up the chat bridge.
        mgr.OnProcessSpawned += (sid, pid) =>
        {
            _log.Agent($"[WebRTC] Session {sid} spawned via service (PID={pid}) — notifying tray for chat bridge");
            // ChatDiag marks are recorded before and after the broadcast, so a trace shows whether
            // the broadcast was reached and whether it succeeded.
            ChatDiag.Mark("svc-onspawn", sid, $"pid={pid} clients={_pipe.ClientCount}");
            try
            {
                _pipe.Broadcast(IpcMessage.Create("REMOTE_PROCESS_SPAWNED", new
                {
                    sessionId = sid,
                    pid = pid
                }));
                ChatDiag.Mark("svc-broadcast-ok", sid, $"pid={pid}");
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the code raising OnProcessSpawned
                // never sees it.
                _log.Error($"[WebRTC] RemoteProcessSpawned broadcast failed: {ex.Message}");
                ChatDiag.Mark("svc-broadcast-err", sid, ex.Message);
            }
        };

        // The manager is registered before StartAsync so that events raised during startup can
        // find it, and so that a duplicate dispatch arriving mid-start is rejected by the check
        // above.
        _activeRemoteSessions[sessionId] = mgr;

        try
        {
            await mgr.StartAsync();
            _log.Agent($"[WebRTC] Session {sessionId} started successfully");
        }
        catch (Exception ex)
        {
            // On a failed start the manager is unregistered and disposed, and the end is
            // announced, so clients do not keep a session that never ran.
            _log.Error($"[WebRTC] Session {sessionId} start failed: {ex.Message}");
            _activeRemoteSessions.TryRemove(sessionId, out _);
            mgr.Dispose();
            BroadcastActiveSessionEnd(sessionId);
        }
    }

    /// <summary>
    /// Requires payload.sessionId; a missing or null id makes this a no-op. A missing or null
    /// reason becomes operator_ended.
    /// </summary>
    private async Task HandleCmdSessionTerminate(System.Text.Json.JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("payload", out var payload)) return;
            var sessionId = payload.TryGetProperty("sessionId", out var sid) ? sid.GetString() : null;
            if (sessionId == null) return;

            var reason = payload.TryGetProperty("reason", out var r) ? r.GetString() ?? "operator_ended" : "operator_ended";

            // The entry is removed before StopAsync is awaited. A duplicate terminate then logs an
            // unknown session, and the session-ended handler cannot dispose this manager a second
            // time.
            if (_activeRemoteSessions.TryRemove(sessionId, out var remoteMgr))
            {
                _log.Agent($"[CmdSession] Terminating MSPREMOTEX session {sessionId}, reason={reason}");
                await remoteMgr.StopAsync(reason);
                remoteMgr.Dispose();
            }
            else
            {
                _log.Agent($"[CmdSession] cmd_session_terminate for unknown session {sessionId}");
            }
        }
        catch (Exception ex) { _log.Error($"HandleCmdSessionTerminate error: {ex.Message}"); }
    }

    /// <summary>
    /// Each section that is present is applied on its own, in this order: guard, patch, UI tabs,
    /// badge, then the typed push. The guard and patch sections sit only under the outer try, so an
    /// exception there skips every later section. The other sections catch their own errors.
    /// </summary>
    private void HandleCmdConfigPush(System.Text.Json.JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("payload", out var payload)) return;

            // Guard policy
            if (payload.TryGetProperty("guardPolicy", out var gpEl))
            {
                var gp = System.Text.Json.JsonSerializer.Deserialize<GuardPolicyResponse>(gpEl.GetRawText());
                // Deserialize returns null only for a JSON null value, which is skipped.
                if (gp != null) ApplyGuardPolicy(gp);
            }

            // Patch policy
            if (payload.TryGetProperty("patchPolicy", out var ppEl))
            {
                // The typed copy and the raw element both come from the same JSON. If
                // deserialization throws, _patchManager.ApplyPolicy is never called.
                _patchPolicy = System.Text.Json.JsonSerializer.Deserialize<PatchPolicy>(ppEl.GetRawText());
                _patchManager.ApplyPolicy(ppEl);
            }

            // UI tabs policy
            if (payload.TryGetProperty("uiTabsPolicy", out var tabsEl) &&
                tabsEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                try
                {
                    var tabsPayload = new UiTabsPayload();
                    var hidden = new List<string>();
                    if (tabsEl.TryGetProperty("tabs", out var tabsObj) &&
                        tabsObj.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        foreach (var prop in tabsObj.EnumerateObject())
                        {
                            // Only the literal true enables a tab. For example,
                            // {"a":true,"b":false,"c":null} hides b and c. A missing "tabs" object
                            // still caches and broadcasts an empty map.
                            bool enabled = prop.Value.ValueKind == System.Text.Json.JsonValueKind.True;
                            tabsPayload.Tabs[prop.Name] = enabled;
                            if (!enabled) hidden.Add(prop.Name);
                        }
                    }
                    _lastUiTabs = tabsPayload; // cache for pipe-client reconnect
                    _log.Agent($"[UiTabs] policy received: {tabsPayload.Tabs.Count} tab(s), hidden=[{string.Join(",", hidden)}]");
                    _pipe.Broadcast(IpcMessage.Create("UI_TABS_UPDATE", tabsPayload));
                }
                catch (Exception ex) { _log.Error($"uiTabsPolicy parse failed: {ex.Message}"); }
            }

            // Remote badge policy
            if (payload.TryGetProperty("remoteBadgePolicy", out var badgeEl) &&
                badgeEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                try
                {
                    var badge = new RemoteBadgePolicyPayload();
                    // Only a literal true sets Enabled. A missing key leaves the payload type's
                    // default, and a non-string version is ignored.
                    if (badgeEl.TryGetProperty("enabled", out var enabledEl))
                        badge.Enabled = enabledEl.ValueKind == System.Text.Json.JsonValueKind.True;
                    if (badgeEl.TryGetProperty("version", out var verEl) &&
                        verEl.ValueKind == System.Text.Json.JsonValueKind.String)
                        badge.Version = verEl.GetString();

                    _lastRemoteBadge = badge;
                    _log.Agent($"[RemoteBadge] policy received: enabled={badge.Enabled} version={badge.Version ?? "n/a"}");
                    _pipe.Broadcast(IpcMessage.Create("REMOTE_BADGE_POLICY", badge));
                }
                catch (Exception ex) { _log.Error($"remoteBadgePolicy parse failed: {ex.Message}"); }
            }

            // Remote access policy push
            if (payload.TryGetProperty("type", out var typeEl))
            {
                // A non-string type makes GetString throw into the outer catch. A null type, or
                // any unknown type, matches no case and does nothing.
                var pushType = typeEl.GetString();
                switch (pushType)
                {
                    case "remote_policy_update":
                        if (payload.TryGetProperty("remoteAccessPolicy", out var rapEl) &&
                            rapEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var rap = System.Text.Json.JsonSerializer.Deserialize<RemoteAccessPolicyPayload>(rapEl.GetRawText());
                            // The second argument records where the policy came from, as
                            // cmd_config_push.
                            if (rap != null) ApplyRemoteAccessPolicy(rap, "cmd_config_push");
                        }
                        break;

                    case "clear_local_override":
                        // A missing reason becomes server_forced, but an explicit JSON null stays
                        // null.
                        var reason = payload.TryGetProperty("reason", out var rEl) ? rEl.GetString() : "server_forced";
                        _log.Agent($"[Policy] Local override cleared by server: {reason}");
                        LocalPolicyOverride.Clear();
                        _pipe.Broadcast(IpcMessage.Create("POLICY_OVERRIDE_CLEARED", new PolicyOverrideClearedPayload
                        {
                            ForcedBy = "server",
                            Reason = reason
                        }));
                        // Policy status is built after the override is cleared, so the status
                        // clients receive reflects the cleared state.
                        _pipe.Broadcast(IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                        break;

                    case "clear_consent_preferences":
                        _log.Agent("[Policy] Consent preferences cleared by server");
                        ConsentPreferences.Clear();
                        _pipe.Broadcast(IpcMessage.Create("CONSENT_PREFS_CLEARED", new { }));
                        // As with the override, the status is built only after the consent
                        // preferences are gone.
                        _pipe.Broadcast(IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                        break;

                    case "emergency_override":
                        if (payload.TryGetProperty("emergencyOverride", out var eoEl) &&
                            eoEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            try
                            {
                                var emergencyOverride = System.Text.Json.JsonSerializer.Deserialize<EmergencyOverrideInfo>(eoEl.GetRawText());
                                if (emergencyOverride != null)
                                {
                                    // An inactive override is stored as null, so later status
                                    // builds report no emergency override. Nothing is broadcast if
                                    // deserialization yields null.
                                    _currentEmergencyOverride = emergencyOverride.Active ? emergencyOverride : null;
                                    _log.Agent($"[Policy] Emergency override: active={emergencyOverride.Active} reason={emergencyOverride.Reason ?? "null"} expires={emergencyOverride.ExpiresAt ?? "null"}");
                                    _pipe.Broadcast(IpcMessage.Create("POLICY_STATUS", BuildPolicyStatus()));
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"emergency_override parse failed: {ex.Message}");
                            }
                        }
                        break;

                    case "support_state_sync":
                        try
                        {
                            var snapshot = new SupportTicketsSnapshot();
                            if (payload.TryGetProperty("tickets", out var ticketsEl) &&
                                ticketsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                foreach (var tEl in ticketsEl.EnumerateArray())
                                {
                                    var entry = new SupportTicketEntry
                                    {
                                        TicketId = tEl.TryGetProperty("ticketId", out var tidEl) ? tidEl.GetString() ?? "" : "",
                                        TicketSeq = tEl.TryGetProperty("ticketSeq", out var seqEl) && seqEl.ValueKind == System.Text.Json.JsonValueKind.Number ? seqEl.GetInt32() : 0,
                                        Status = tEl.TryGetProperty("status", out var stEl) ? stEl.GetString() ?? "" : "",
                                        AssigneeName = tEl.TryGetProperty("assigneeName", out var aEl) && aEl.ValueKind != System.Text.Json.JsonValueKind.Null ? aEl.GetString() : null,
                                        HoldReasonName = tEl.TryGetProperty("holdReasonName", out var hEl) && hEl.ValueKind != System.Text.Json.JsonValueKind.Null ? hEl.GetString() : null,
                                        RequestId = tEl.TryGetProperty("requestId", out var rqEl) ? rqEl.GetString() ?? "" : "",
                                        CreatedAt = tEl.TryGetProperty("createdAt", out var caEl) ? caEl.GetString() ?? "" : ""
                                    };
                                    if (!string.IsNullOrEmpty(entry.TicketId)) snapshot.Tickets.Add(entry);
                                }
                            }
                            // Without a numeric totalActive, the count of kept tickets is used.
                            // For example, three tickets with one lacking an id gives 2.
                            var totalActive = payload.TryGetProperty("totalActive", out var taEl) && taEl.ValueKind == System.Text.Json.JsonValueKind.Number
                                ? taEl.GetInt32() : snapshot.Tickets.Count;
                            snapshot.TotalActive = totalActive;
                            _log.Agent($"[SupportState] sync received — {snapshot.Tickets.Count} ticket(s), {totalActive} total active");
                            // The snapshot is persisted before it is broadcast, so the stored copy
                            // is never behind what clients were sent.
                            CredentialStore.SaveSupportTicketsSnapshot(snapshot);
                            _pipe.Broadcast(IpcMessage.Create("SUPPORT_TICKETS_SYNC", new { tickets = snapshot.Tickets, totalActive = totalActive }));
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"support_state_sync parse failed: {ex.Message}");
                        }
                        break;
                }
            }
        }
        catch (Exception ex) { _log.Error($"HandleCmdConfigPush error: {ex.Message}"); }
    }

    private void HandleCmdRecordingNotify(System.Text.Json.JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("payload", out var payload)) return;

            // A missing sessionId gives "". Only a literal true marks recording as active.
            var notify = new RecordingNotifyPayload
            {
                SessionId = payload.TryGetProperty("sessionId", out var sid) ? sid.GetString() ?? "" : "",
                Active = payload.TryGetProperty("active", out var act) && act.ValueKind == System.Text.Json.JsonValueKind.True,
                Trigger = payload.TryGetProperty("trigger", out var tr) ? tr.GetString() : null,
                TechnicianName = payload.TryGetProperty("technicianName", out var tn) ? tn.GetString() : null,
            };

            _log.Agent($"[RecordingNotify] session={notify.SessionId} active={notify.Active} tech={notify.TechnicianName ?? "null"} trigger={notify.Trigger ?? "null"}");

            // Cache for pipe-client reconnect
            _lastRecordingNotify = notify.Active ? notify : null;

            // An inactive notice clears the cache but is still broadcast, and it then also
            // announces the end of its session id, even when that id is "".
            _pipe.Broadcast(IpcMessage.Create("RECORDING_NOTIFY", notify));

            // When recording is no longer active, broadcast the end of the session
            if (!notify.Active) BroadcastActiveSessionEnd(notify.SessionId);
        }
        catch (Exception ex) { _log.Error($"HandleCmdRecordingNotify error: {ex.Message}"); }
    }

    private void HandleCmdUninstall()
    {
        try
        {
            // Guard keys are removed first, so they are gone even when no uninstaller is found and
            // the method returns early.
            GuardKeyCleaner.ForceRemove();

            // Spawn the uninstaller but DON'T wait — let it stop us from outside.
            // Locate it through the registry UninstallString so we don't depend on
            // a specific install drive/folder layout.
            var uninstExe = ResolveUninstallerPath();
            if (uninstExe == null)
            {
                _log.Error("[Uninstall] Uninstall.exe not found at any known location (checked registry UninstallString, install root, service dir)");
                return;
            }

            _log.Agent($"[Uninstall] Launching {uninstExe} /S (silent)");
            // /S is passed as the only argument; UseShellExecute false with CreateNoWindow true
            // keeps any console window hidden.
            var psi = new ProcessStartInfo(uninstExe, "/S")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The started process is not awaited, so this method returns while the uninstaller
            // runs on its own.
            Process.Start(psi);
        }
        catch (Exception ex) { _log.Error($"[Uninstall] Failed: {ex.Message}"); }
    }

    /// <summary>
    /// Finds the on-disk Uninstall.exe across all install layouts:
    ///   1. Registry UninstallString
    ///   2. Up one directory from service exe
    ///   3. Service exe directory itself
    /// </summary>
    private string? ResolveUninstallerPath()
    {
        // 1) Ask Windows itself — works regardless of drive letter or custom install dir.
        foreach (var viewMode in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
        {
            // The 32-bit registry view is tried before the 64-bit view. A failure in one view only
            // skips that view.
            try
            {
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, viewMode);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlriVioAgent");
                var raw = key?.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Strip quotes before testing the path.
                var candidate = raw.Trim().Trim('"');
                if (System.IO.File.Exists(candidate)) return candidate;
            }
            catch { /* registry not accessible — fall through */ }
        }

        // 2/3) Walk the on-disk layouts.
        var serviceExe = Environment.ProcessPath ?? System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";
        var serviceDir = System.IO.Path.GetDirectoryName(serviceExe);
        if (serviceDir != null)
        {
            // The parent directory is checked before the service directory, so if both contain
            // Uninstall.exe the parent's copy is returned. A drive root has no parent, so that
            // check is skipped.
            var parentDir = System.IO.Path.GetDirectoryName(serviceDir);
            if (parentDir != null)
            {
                var oldLayout = System.IO.Path.Combine(parentDir, "Uninstall.exe");
                if (System.IO.File.Exists(oldLayout)) return oldLayout;
            }

            var newLayout = System.IO.Path.Combine(serviceDir, "Uninstall.exe");
            if (System.IO.File.Exists(newLayout)) return newLayout;
        }

        // Null means that no registry view and no directory yielded an existing file.
        return null;
    }

    // ==========================================================================
    // Apply guard policy from server (enable/disable/hot-update)
    // ==========================================================================
    private void ApplyGuardPolicy(GuardPolicyResponse gp)
    {
        try
        {
            // The server policy is applied to a running guard before the decision is made. A
            // running guard is stopped if the policy disables it, or hot-reloaded if it stays
            // enabled. A stopped guard is created if the policy enables it, and nothing happens if
            // the policy disables it.
            if (_guard != null)
            {
                // Guard already running — apply new policy
                _guard.Config.ApplyServerPolicy(gp);

                if (!gp.Enabled)
                {
                    // Server disabled guard — stop it
                    _guard.Stop();
                    _guard.Dispose();
                    // Clearing the field makes the heartbeat status provider return null and lets
                    // a later enabling policy create a new guard.
                    _guard = null;
                    _log.Agent("Guard stopped by server policy");
                }
                else
                {
                    // Guard still enabled — hot-reload config
                    _guard.HotReload();
                    _log.Agent("Guard config hot-reloaded by server policy");
                }
            }
            else if (gp.Enabled)
            {
                // Guard not running — server now enables it
                var config = GuardConfig.Load();
                // A new guard starts from the locally loaded config with the server policy laid
                // over it.
                config.ApplyServerPolicy(gp);

                _guard = new RansomwareGuard(config, _api);
                _guard.OnSendIpc = (type, payload) =>
                {
                    _pipe.Broadcast(IpcMessage.Create(type, payload));
                };
                // The provider reads _guard at call time through ?., so it returns null once the
                // guard has been stopped. It is wired before Start so that the heartbeat can
                // report the guard as soon as it runs.
                _heartbeat.GuardStatusProvider = () => _guard?.GetStatus();
                _guard.Start();

                _log.Agent("Guard started by server policy");
            }
        }
        catch (Exception ex)
        {
            _log.Error($"ApplyGuardPolicy failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false if no scan has ever run, so this check never triggers the first scan. Elapsed
    /// time uses UTC, while the off-peak hour uses local time.
    /// </summary>
    private bool ShouldRunDailyPatchScan()
    {
        if (_lastPatchScan == DateTime.MinValue) return false;
        var elapsed = DateTime.UtcNow - _lastPatchScan;
        // For example, a scan 19h ago gives false. A scan 21h ago gives true at 03:00 local but
        // false at 14:00. A scan 25h ago gives true at any hour.
        if (elapsed.TotalHours < 20) return false;

        // Allow scan if either (a) we're in the off-peak window (00:00-05:59),
        // or (b) >= 24h have passed since the last scan, regardless of hour.
        var hour = DateTime.Now.Hour;
        if (hour >= 0 && hour <= 5) return true;       // off-peak window: scan immediately
        if (elapsed.TotalHours >= 24) return true;      // overdue: don't wait for off-peak window
        return false;
    }
}
