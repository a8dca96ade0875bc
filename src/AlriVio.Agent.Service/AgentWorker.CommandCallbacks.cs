/*
 * Turns each typed protobuf command that arrives through IAgentCommandCallbacks into the JSON
 * shape expected by the worker's existing handlers, the backup manager, the patch manager, the
 * terminal and the tray pipe, then returns a bool. Most callbacks wrap the command as {"payload":
 * ...} or {"command": ...} and await or call the matching handler. The patch scan, install and
 * uninstall callbacks and the restart callback start work with Task.Run and return true at once,
 * so true there only means the work was queued. The backup start, restore and verify callbacks
 * copy the pushed config object and then overwrite its job identity fields. Diagnostics and
 * list-files do their own I/O and publish their outcome as NATS events.
 */
using System.Text.Json;
using Google.Protobuf;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    // ── IAgentCommandCallbacks ────────────────────────────────────────────────
    // Each callback does what the legacy WebSocket path of the same command does; where that path
    // reads a WS root, the command is handed over as {"payload": <command as protobuf JSON>}.

    private static JsonElement WsRoot(IMessage cmd)
    {
        // JsonFormatter.Default writes protobuf JSON, with lowerCamelCase field names and
        // default-valued fields left out, so handlers must tolerate missing keys.
        using var doc = JsonDocument.Parse($"{{\"payload\":{JsonFormatter.Default.Format(cmd)}}}");
        // Clone detaches the element from the document, which is disposed when this method
        // returns; without it the caller would read freed memory.
        return doc.RootElement.Clone();
    }

    /// <summary>Backup commands reach the backup manager as {"command": {...}}, like start and restore.</summary>
    private static JsonElement BackupRoot(object command) => JsonSerializer.SerializeToElement(new { command });

    public Task<bool> OnConfigPushAsync(ConfigPushCommand cmd, CancellationToken ct)
    {
        // ConfigJson is spliced in raw, so it must be a complete JSON value. An empty string
        // yields {"payload":}, which makes Parse throw, and nothing here catches it. The document
        // is disposed as soon as the handler returns.
        using var doc = JsonDocument.Parse($"{{\"payload\":{cmd.ConfigJson}}}");
        HandleCmdConfigPush(doc.RootElement);
        return Task.FromResult(true);
    }

    public Task<bool> OnRecordingNotifyAsync(RecordingNotifyCommand cmd, CancellationToken ct)
    {
        HandleCmdRecordingNotify(WsRoot(cmd));
        return Task.FromResult(true);
    }

    /// <summary>The command names a version, download, hash, channel and rollout; AutoUpdateManager decides. Kept for the tray's CHECK_UPDATES/REQUEST_UPDATE.</summary>
    public async Task<bool> OnUpdateAsync(UpdateCommand cmd, CancellationToken ct)
    {
        _log.Agent($"[NATS] Update to v{cmd.Version} requested (force={cmd.Force})");
        // Kept in a field so later code can reuse the last update offer. An empty channel becomes
        // null, and RolloutPct stays null unless the optional field was set, so an unset rollout
        // differs from an explicit 0 (for example, 25 gives 25 and unset gives null).
        _lastAgentUpdate = new AgentUpdateInfo
        {
            UpdateId = cmd.UpdateId, LatestVersion = cmd.Version, DownloadUrl = cmd.DownloadUrl, Sha256 = cmd.Sha256, Mandatory = cmd.Force,
            Channel = string.IsNullOrEmpty(cmd.Channel) ? null : cmd.Channel, RolloutPct = cmd.HasRolloutPct ? (int)cmd.RolloutPct : null,
        };
        // Awaited, so exceptions from the update manager reach the caller instead of producing
        // false.
        await _autoUpdate.CheckAndApply(_lastAgentUpdate);
        return true;
    }

    /// <summary>
    /// As cmd_restart: the service exits and its recovery action restarts it, here after the grace
    /// period so the reply goes out first.
    /// </summary>
    public Task<bool> OnRestartAsync(RestartCommand cmd, CancellationToken ct)
    {
        _log.Agent($"Restart command received via NATS (reason={cmd.Reason}, grace={cmd.GracePeriodS}s)");
        // Fire-and-forget: the method returns true immediately and the process exits later on a
        // pool thread, so the caller's reply has time to be sent.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(cmd.GracePeriodS));
            // The non-zero exit code makes the stop look like a failure, which is what triggers
            // the service recovery action.
            Environment.Exit(1);
        });
        return Task.FromResult(true);
    }

    public Task<bool> OnUninstallAsync(UninstallCommand cmd, CancellationToken ct)
    {
        _log.Agent("Uninstall command received via NATS — running NSIS Uninstall.exe silently");
        // Runs synchronously on the calling thread before true is returned.
        HandleCmdUninstall();
        return Task.FromResult(true);
    }

    public Task<bool> OnPatchScanAsync(CancellationToken ct)
    {
        // The token only stops the task if it is already cancelled before the task starts, and
        // exceptions thrown by the scan are never observed here.
        _ = Task.Run(() => _patchManager.TriggerScan(), ct);
        return Task.FromResult(true);
    }

    public Task<bool> OnPatchInstallAsync(PatchInstallCommand cmd, CancellationToken ct)
    {
        // Copies the repeated field into a list first, so the background task works on its own
        // snapshot of the KB ids.
        var kbs = cmd.Kbs.ToList();
        _ = Task.Run(() => _patchManager.TriggerInstall(kbs), ct);
        return Task.FromResult(true);
    }

    public Task<bool> OnPatchApproveAsync(PatchApproveCommand cmd, CancellationToken ct)
    {
        // Synchronous, unlike install and uninstall, because it only records approvals.
        _patchManager.AddApprovedKbs(cmd.Kbs.ToList());
        return Task.FromResult(true);
    }

    public Task<bool> OnPatchCancelAsync(PatchCancelCommand cmd, CancellationToken ct)
    {
        // No token or KB list is passed; whatever install is in progress is cancelled.
        _patchManager.CancelInstall();
        return Task.FromResult(true);
    }

    public Task<bool> OnPatchUninstallAsync(PatchUninstallCommand cmd, CancellationToken ct)
    {
        var kbs = cmd.Kbs.ToList();
        // Same snapshot-then-queue pattern as install; true reports only that the uninstall was
        // queued.
        _ = Task.Run(() => _patchManager.TriggerUninstall(kbs), ct);
        return Task.FromResult(true);
    }

    /// <summary>Sets the Windows Update AU policy value NoAutoUpdate (0 = automatic updates on).</summary>
    public Task<bool> OnPatchSetAutoUpdateAsync(PatchSetAutoUpdateCommand cmd, CancellationToken ct)
    {
        try
        {
            // CreateSubKey opens the key or creates it, and it needs write access to HKLM. A
            // failure such as access denied lands in the catch and returns false.
            using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
            // The value is inverted: Enabled=true writes 0 and Enabled=false writes 1, stored as a
            // DWORD.
            key.SetValue("NoAutoUpdate", cmd.Enabled ? 0 : 1, Microsoft.Win32.RegistryValueKind.DWord);
            _log.Agent($"[Patch] Windows automatic updates {(cmd.Enabled ? "enabled" : "disabled")} (reason={cmd.Reason})");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _log.Error($"[Patch] set auto-update failed: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    public async Task<bool> OnPollScriptsAsync(CancellationToken ct)
    {
        _lastScriptPoll = DateTime.MinValue; // bypass the poll cooldown
        // Awaited, so true comes back only after the poll finishes, and its exceptions propagate
        // to the caller.
        await PollScripts();
        return true;
    }

    /// <summary>
    /// Builds the diagnostic bundle, uploads it to the control plane and reports the outcome as a
    /// diagnostics_uploaded / diagnostics_upload_failed event keyed by the command's request id (else the bundle's name).
    /// </summary>
    public async Task<bool> OnCollectDiagnosticAsync(CollectDiagnosticCommand cmd, CancellationToken ct)
    {
        // Captured before the try so the failure event can still carry it. If the bundle fails
        // before the fallback below, the event goes out with an empty id.
        var requestId = cmd.RequestId;
        try
        {
            var (zipPath, size, sha256) = await DiagnosticBundle.CreateAndComputeMetadataAsync(ct);
            // The fallback is the bundle's file name without extension; for example, a path ending
            // in bundle-01.zip yields bundle-01.
            if (requestId.Length == 0) requestId = Path.GetFileNameWithoutExtension(zipPath);
            // An agent that is not enrolled throws here, which the catch turns into a
            // diagnostics_upload_failed event.
            var id = _identity ?? throw new InvalidOperationException("agent is not enrolled");
            // A new client for each upload, with a five-minute timeout that covers the whole
            // request.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{CredentialStore.GetControlPlaneUrl().TrimEnd('/')}/remote/agents/{id.AgentId}/diagnostics?sha256={sha256}");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", id.AccessToken);
            // The whole zip is read into memory and sent as one byte array.
            req.Content = new ByteArrayContent(await File.ReadAllBytesAsync(zipPath, ct));
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            using var resp = await http.SendAsync(req, ct);
            // A non-2xx status throws HttpRequestException, which sends the failure path with the
            // exception message.
            resp.EnsureSuccessStatusCode();
            await NatsEventPublisher.PublishDiagnosticsUploadedAsync(requestId, size, sha256, ct);
            _log.Agent($"[Diagnostics] bundle {requestId} uploaded ({size} bytes)");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"[Diagnostics] collect/upload failed: {ex.Message}");
            // This publish sits inside the catch without its own guard, so if it throws, the
            // exception leaves the callback.
            await NatsEventPublisher.PublishDiagnosticsUploadFailedAsync(requestId, ex.Message, ct);
            return false;
        }
    }

    public async Task<bool> OnBackupCancelAsync(BackupCancelCommand cmd, CancellationToken ct)
    {
        // Produces {"command":{"jobId":...,"reason":...}}. With default serializer options,
        // property names stay as written in the anonymous type.
        await _backup.HandleCancelAsync(BackupRoot(new { jobId = cmd.JobId, reason = cmd.Reason }), ct);
        return true;
    }

    public async Task<bool> OnBackupConfigPushAsync(BackupConfigPushCommand cmd, CancellationToken ct)
    {
        try
        {
            // A JSON null literal deserializes to null and becomes an empty dictionary. Invalid
            // JSON or a non-object root throws and returns false.
            var config = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(cmd.ConfigJson) ?? new();
            // Written after deserializing, so the command's ConfigVersion replaces any
            // configVersion key inside the pushed JSON.
            config["configVersion"] = JsonSerializer.SerializeToElement(cmd.ConfigVersion);
            await _backup.HandleConfigPushAsync(BackupRoot(config), ct);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"[NATS] OnBackupConfigPush error: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> OnBackupTestStorageAsync(BackupTestStorageCommand cmd, CancellationToken ct)
    {
        // Result reporting for the storage test is left to the backup manager; this only returns
        // true once the call completes.
        await _backup.HandleTestStorageAsync(BackupRoot(new { testId = cmd.TestId, storageProvider = cmd.StorageProvider }), ct);
        return true;
    }

    /// <summary>The server refused a restore the user asked for: the tray's restore view shows why.</summary>
    public Task<bool> OnBackupRestoreDeniedAsync(BackupRestoreDeniedCommand cmd, CancellationToken ct)
    {
        // Broadcast reaches every connected tray client, not just the one that asked for the
        // restore.
        _pipe.Broadcast(IpcMessage.Create("BACKUP_RESTORE_RESP", new BackupRestoreResponse
        {
            Status = "failed",
            RestoreJobId = cmd.RestoreId,
            Message = cmd.Reason,
        }));
        return Task.FromResult(true);
    }

    /// <summary>A terminal session's output and exit go out as the terminal_output / terminal_exit events, in order.</summary>
    public Task<bool> OnOpenTerminalAsync(OpenTerminalCommand cmd, CancellationToken ct) => Task.FromResult(_terminal.Open(cmd.SessionId, (int)cmd.Cols, (int)cmd.Rows,
        data => NatsEventPublisher.PublishTerminalOutputAsync(cmd.SessionId, data).Wait(),
        code => NatsEventPublisher.PublishTerminalExitAsync(cmd.SessionId, code).Wait()));

    /// <summary>
    /// The terminal's own bool is passed back, for example false for an unknown session id.
    /// </summary>
    public Task<bool> OnTerminalInputAsync(TerminalInputCommand cmd, CancellationToken ct) => Task.FromResult(_terminal.Input(cmd.SessionId, cmd.Data));

    public Task<bool> OnTerminalResizeAsync(TerminalResizeCommand cmd, CancellationToken ct) => Task.FromResult(_terminal.Resize(cmd.SessionId, (int)cmd.Cols, (int)cmd.Rows));

    public Task<bool> OnTerminalCloseAsync(TerminalCloseCommand cmd, CancellationToken ct) => Task.FromResult(_terminal.Close(cmd.SessionId));

    public async Task<bool> OnSessionAvailableAsync(SessionAvailableCommand cmd, CancellationToken ct)
    {
        // The WS push carries these as policy.requireConsent and an agentDispatch object.
        var p = System.Text.Json.Nodes.JsonNode.Parse(JsonFormatter.Default.Format(cmd))!.AsObject();
        // Any policy field in the formatted command is replaced by an object holding only
        // requireConsent; for example, RequireConsent=true gives "policy":{"requireConsent":true}.
        p["policy"] = new System.Text.Json.Nodes.JsonObject { ["requireConsent"] = cmd.RequireConsent };
        // Added only when non-empty. An invalid JSON string throws out of the callback, since
        // nothing here catches it.
        if (cmd.AgentDispatchJson.Length > 0) p["agentDispatch"] = System.Text.Json.Nodes.JsonNode.Parse(cmd.AgentDispatchJson);
        // Wraps the node as {"payload": ...}, the same root shape WsRoot builds for the other
        // session callbacks.
        await HandleCmdSessionAvailable(JsonSerializer.SerializeToElement(new { payload = p }));
        return true;
    }

    public async Task<bool> OnSessionTerminateAsync(SessionTerminateCommand cmd, CancellationToken ct)
    {
        // The command is wrapped the same way as the other payload-rooted callbacks.
        await HandleCmdSessionTerminate(WsRoot(cmd));
        return true;
    }

    /// <summary>Restore command — merges the restore fields into the job config
    /// and hands it to the backup handler's restore pipeline.</summary>
    public async Task<bool> OnBackupRestoreAsync(Alrivio.Agent.V1.BackupRestoreCommand cmd, CancellationToken ct)
    {
        try
        {
            // ConfigJson must be a JSON object: an empty string, invalid JSON or an array root
            // throws and returns false.
            using var configDoc = JsonDocument.Parse(cmd.ConfigJson);
            // Inject restore-specific fields expected by HandleRestoreAsync
            var merged = new System.Collections.Generic.Dictionary<string, JsonElement>();
            // Values are cloned because configDoc is disposed when the method exits.
            foreach (var prop in configDoc.RootElement.EnumerateObject())
                merged[prop.Name] = prop.Value.Clone();
            // The restore fields are written after the copy, so they override same-named keys from
            // the config; for example, a config carrying "jobId":"a" ends up with RestoreId.
            // RestoreId fills both jobId and restoreJobId.
            merged["jobId"]           = JsonSerializer.SerializeToElement(cmd.RestoreId);
            merged["restoreJobId"]    = JsonSerializer.SerializeToElement(cmd.RestoreId);
            // SourceJobId fills planId, sourceJobId and manifestJobId alike.
            merged["planId"]          = JsonSerializer.SerializeToElement(cmd.SourceJobId);
            merged["sourceJobId"]     = JsonSerializer.SerializeToElement(cmd.SourceJobId);
            merged["manifestJobId"]   = JsonSerializer.SerializeToElement(cmd.SourceJobId);
            merged["jobType"]         = JsonSerializer.SerializeToElement("restore");
            merged["triggerType"]     = JsonSerializer.SerializeToElement("manual");
            // TargetPath is set under both restorePath and targetPath.
            merged["restorePath"]     = JsonSerializer.SerializeToElement(cmd.TargetPath);
            merged["targetPath"]      = JsonSerializer.SerializeToElement(cmd.TargetPath);
            // Serializing and re-parsing gives the handler a JsonElement rooted at {"command":
            // ...}. The document stays alive until the awaited handler returns.
            var rootJson = JsonSerializer.Serialize(new { command = merged });
            using var doc = JsonDocument.Parse(rootJson);
            await _backup.HandleRestoreAsync(doc.RootElement, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"[NATS] OnBackupRestore error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Backup start — hands the job config to the backup handler.
    /// The cmd carries JobId + PlanId + ConfigJson.</summary>
    public async Task<bool> OnBackupStartAsync(Alrivio.Agent.V1.BackupStartCommand cmd, CancellationToken ct)
    {
        try
        {
            // Same copy-then-override steps as restore, but with only three injected keys.
            using var configDoc = JsonDocument.Parse(cmd.ConfigJson);
            var merged = new System.Collections.Generic.Dictionary<string, JsonElement>();
            foreach (var prop in configDoc.RootElement.EnumerateObject())
                merged[prop.Name] = prop.Value.Clone();
            merged["jobId"]       = JsonSerializer.SerializeToElement(cmd.JobId);
            merged["planId"]      = JsonSerializer.SerializeToElement(cmd.PlanId);
            // The command's Trigger value becomes triggerType, where restore always sends
            // "manual".
            merged["triggerType"] = JsonSerializer.SerializeToElement(cmd.Trigger);
            var rootJson = JsonSerializer.Serialize(new { command = merged });
            using var doc = JsonDocument.Parse(rootJson);
            await _backup.HandleStartAsync(doc.RootElement, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"[NATS] OnBackupStart error: {ex.Message}");
            return false;
        }
    }
    /// <summary>Backup verify — runs the restore pipeline in verify-only mode.</summary>
    public async Task<bool> OnBackupVerifyAsync(Alrivio.Agent.V1.BackupVerifyCommand cmd, CancellationToken ct)
    {
        try
        {
            // Checked first because an empty string would otherwise make JsonDocument.Parse throw.
            if (string.IsNullOrEmpty(cmd.ConfigJson))
            {
                // config_json missing — there is no way to reach the source
                // pool, so refuse loudly.
                _log.Error($"[NATS] OnBackupVerify {cmd.VerifyId}: empty config_json — cannot reach source pool");
                return false;
            }
            using var configDoc = JsonDocument.Parse(cmd.ConfigJson);
            var merged = new System.Collections.Generic.Dictionary<string, JsonElement>();
            foreach (var prop in configDoc.RootElement.EnumerateObject())
                merged[prop.Name] = prop.Value.Clone();
            // jobId here is the VERIFY run id; the sourceJobId / manifestJobId /
            // planId are the actual backup being verified.
            // The "restore" command type is reused with verifyOnly set.
            merged["jobId"]            = JsonSerializer.SerializeToElement(cmd.VerifyId);
            // VerifyId fills both jobId and restoreJobId, while the command's JobId fills the
            // three source keys below.
            merged["restoreJobId"]     = JsonSerializer.SerializeToElement(cmd.VerifyId);
            merged["planId"]           = JsonSerializer.SerializeToElement(cmd.JobId);
            merged["sourceJobId"]      = JsonSerializer.SerializeToElement(cmd.JobId);
            merged["manifestJobId"]    = JsonSerializer.SerializeToElement(cmd.JobId);
            merged["jobType"]          = JsonSerializer.SerializeToElement("restore");
            merged["triggerType"]      = JsonSerializer.SerializeToElement("manual");
            // The only difference from a restore's fields is verifyOnly=true and the lack of
            // restorePath and targetPath.
            merged["verifyOnly"]       = JsonSerializer.SerializeToElement(true);
            var rootJson = JsonSerializer.Serialize(new { command = merged });
            using var doc = JsonDocument.Parse(rootJson);
            await _backup.HandleRestoreAsync(doc.RootElement, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"[NATS] OnBackupVerify error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Launch the BackupEngine with `--list-files-stdin` and pipe a
    /// JSON payload (source_id + provider config) on stdin, then publish the
    /// resulting file list over NATS.
    ///
    /// A result is published on every path (missing engine, launch failure,
    /// timeout, non-zero exit, exception) so the requester, which matches
    /// replies by correlation id, always gets an answer.</summary>
    public async Task OnBackupListFilesAsync(Alrivio.Agent.V1.BackupListFilesCommand cmd, CancellationToken ct)
    {
        // Captured before the try so that every publish, including the one in the catch, can echo
        // them.
        var correlation = cmd.CorrelationId ?? "";
        var sourceId    = cmd.SourceJobId ?? "";
        // Declared outside the try so the finally can dispose whatever process was created.
        System.Diagnostics.Process? process = null;
        Task<string>? stdoutTask = null;
        Task<string>? stderrTask = null;
        try
        {
            // The engine is expected next to the service binaries. If it is missing, the searched
            // path is returned as the error message.
            var engine = Path.Combine(AppContext.BaseDirectory, "AlriVio.BackupEngine.exe");
            if (!File.Exists(engine))
            {
                await Common.Managers.NatsEventPublisher.PublishBackupFileListResultAsync(
                    correlation, sourceId, false,
                    errorCode: "ENGINE_NOT_FOUND",
                    errorMessage: engine,
                    entries: null, ct: ct).ConfigureAwait(false);
                return;
            }

            // UseShellExecute=false is required for stream redirection, and UTF-8 decoding is
            // fixed for both output streams.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = engine,
                Arguments = "--list-files-stdin",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput  = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding  = System.Text.Encoding.UTF8,
            };

            process = new System.Diagnostics.Process { StartInfo = startInfo };
            // A false return reports ENGINE_LAUNCH_FAILED, while an exception thrown by Start ends
            // in the catch as LIST_FILES_EXCEPTION instead.
            if (!process.Start())
            {
                await Common.Managers.NatsEventPublisher.PublishBackupFileListResultAsync(
                    correlation, sourceId, false,
                    errorCode: "ENGINE_LAUNCH_FAILED",
                    errorMessage: "Process.Start returned false",
                    entries: null, ct: ct).ConfigureAwait(false);
                return;
            }

            // Write the request blob and close stdin so the engine can proceed.
            var stdinPayload = JsonSerializer.Serialize(new
            {
                source_id           = sourceId,
                encryption_key_b64  = cmd.EncryptionKeyB64 ?? "",
                encrypted           = cmd.Encrypted,
                storage             = JsonSerializer.Deserialize<JsonElement>(
                    string.IsNullOrEmpty(cmd.StorageCredentialsJson)
                        ? "{}"
                        : cmd.StorageCredentialsJson),
            });
            // The payload carries the encryption key and storage credentials, so it goes through
            // stdin rather than the command line. Empty StorageCredentialsJson becomes an empty
            // object.
            await process.StandardInput.WriteAsync(stdinPayload.AsMemory(), ct).ConfigureAwait(false);
            // Closing stdin signals end of input; without it, an engine that reads stdin to the
            // end would never proceed and would hit the deadline.
            process.StandardInput.Close();

            // Both streams are drained concurrently before waiting for exit, so the engine cannot
            // block on a full pipe while this method waits for it.
            stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            stderrTask = process.StandardError.ReadToEndAsync(ct);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires after 20 seconds or when the outer token is cancelled, and
            // both cases report ENGINE_TIMEOUT.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            try
            {
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kills the engine and any children. Errors from a process that has already exited
                // are ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Lets the pending reads finish after the kill so their tasks are observed.
                try { await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false); } catch { }
                await Common.Managers.NatsEventPublisher.PublishBackupFileListResultAsync(
                    correlation, sourceId, false,
                    errorCode: "ENGINE_TIMEOUT",
                    errorMessage: "list-files engine exceeded 20s deadline",
                    entries: null, ct: ct).ConfigureAwait(false);
                return;
            }

            var stdout   = await stdoutTask.ConfigureAwait(false);
            var stderrTx = await stderrTask.ConfigureAwait(false);

            // Any non-zero exit becomes a failed result with no entries.
            if (process.ExitCode != 0)
            {
                var errCode = "ENGINE_NON_ZERO";
                // Trimmed stderr is the default message unless stdout carries the engine's own
                // error object.
                var errMsg  = stderrTx.Trim();
                // Engine emits a clean `{error, message}` on stdout when its own
                // validation rejects input — prefer that over raw stderr.
                try
                {
                    // Stdout that is not JSON throws, and the empty catch keeps ENGINE_NON_ZERO
                    // and stderr; for example, {"error":"BAD_KEY","message":"m"} gives code
                    // BAD_KEY and message m.
                    using var errDoc = JsonDocument.Parse(stdout);
                    if (errDoc.RootElement.ValueKind == JsonValueKind.Object &&
                        errDoc.RootElement.TryGetProperty("error", out var e))
                    {
                        errCode = e.GetString() ?? errCode;
                        if (errDoc.RootElement.TryGetProperty("message", out var m))
                            errMsg = m.GetString() ?? errMsg;
                    }
                }
                catch { }
                _log.Error($"[NATS] list-files engine exit={process.ExitCode} code={errCode} msg={errMsg}");
                await Common.Managers.NatsEventPublisher.PublishBackupFileListResultAsync(
                    correlation, sourceId, false, errCode, errMsg, entries: null, ct: ct).ConfigureAwait(false);
                return;
            }

            // Malformed stdout from a zero exit throws here and is reported as
            // LIST_FILES_EXCEPTION.
            var entriesList = ParseListFilesEntries(stdout);
            await Common.Managers.NatsEventPublisher.PublishBackupFileListResultAsync(
                correlation, sourceId, true, "", "", entriesList, ct: ct).ConfigureAwait(false);
            _log.Agent($"[NATS] list-files ok correlation={correlation} entries={entriesList.Count}");
        }
        catch (Exception ex)
        {
            _log.Error($"[NATS] OnBackupListFiles exception: {ex.Message}");
            try
            {
                // Guarded so that a publish failure while reporting the exception does not escape
                // the method.
                await Common.Managers.NatsEventPublisher.PublishBackupFileListResultAsync(
                    correlation, sourceId, false,
                    errorCode: "LIST_FILES_EXCEPTION",
                    errorMessage: ex.Message,
                    entries: null, ct: ct).ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            // Dispose releases the process handle but does not kill a running engine.
            try { process?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Reads the engine's --list-files-stdin answer: {"entries":[{"path","size","modified",
    /// "itemType","blockCount","hashFull"}, ...]}. Missing fields take their empty values.
    /// </summary>
    internal static List<BackupFileEntry> ParseListFilesEntries(string stdout)
    {
        var list = new List<BackupFileEntry>();
        // Invalid JSON throws to the caller, and the document is disposed only after all strings
        // and numbers are copied out.
        using var doc = JsonDocument.Parse(stdout);
        // A missing or non-array entries value yields an empty list, which the caller publishes as
        // a success with zero entries.
        if (!doc.RootElement.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var e in entries.EnumerateArray())
        {
            // A missing key or a non-string value becomes an empty string.
            string Str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // Checks only that the value is a number; the range check happens at the use site.
            bool Num(string name, out JsonElement v) => e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.Number;
            // A negative or fractional size fails TryGetUInt64 and becomes 0, and the same applies
            // to blockCount with TryGetUInt32.
            list.Add(new BackupFileEntry
            {
                Path = Str("path"),
                Size = Num("size", out var size) && size.TryGetUInt64(out var bytes) ? bytes : 0,
                Modified = Str("modified"),
                ItemType = Str("itemType"),
                BlockCount = Num("blockCount", out var blocks) && blocks.TryGetUInt32(out var count) ? count : 0,
                HashFull = Str("hashFull"),
            });
        }
        return list;
    }
}
