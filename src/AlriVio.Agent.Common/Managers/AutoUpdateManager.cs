using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriVio.Agent.Common.Platform;
using AlriVio.Agent.Common.Security;

namespace AlriVio.Agent.Common.Managers;

public class AutoUpdateManager
{
    private readonly Logger _log = Logger.Instance;
    private readonly string _updateDir;
    private readonly string _backupDir;
    private int _updateInProgress;
    private CommandWebSocketManager? _cmdWs;
    private string? _controlPlaneUrl;
    private (string updateId, string status, string? error)? _postInstallReport;

    /// <summary>
    /// Maximum number of update attempts allowed for a specific version.
    /// After this, the agent refuses to retry until the admin unblocks.
    /// </summary>
    internal const int MaxInstallAttempts = 3;

    /// <summary>
    /// Path to the persistent failure-state file.
    /// </summary>
    internal string FailureStatePath => Path.Combine(Constants.StateDir, "update-failures.json");

    /// <summary>
    /// Path to the pending-install bridge file. Written by the running
    /// agent immediately before launching the installer; consumed by the
    /// reconciler on the next agent startup.
    /// </summary>
    internal string PendingInstallPath => Path.Combine(Constants.StateDir, "update-pending.json");

    public AutoUpdateManager()
    {
        _updateDir = Path.Combine(Constants.DataDir, "updates");
        _backupDir = Path.Combine(_updateDir, "backup");
    }

    /// <summary>Wire up WebSocket and control-plane URL for status reporting.</summary>
    public void SetDependencies(CommandWebSocketManager cmdWs, string? controlPlaneUrl)
    {
        _cmdWs = cmdWs;
        _controlPlaneUrl = controlPlaneUrl;
    }

    /// <summary>Entry point from heartbeat response with update metadata.</summary>
    public async Task CheckAndApply(AgentUpdateInfo? updateInfo)
    {
        if (updateInfo == null) return;
        if (string.IsNullOrEmpty(updateInfo.LatestVersion)) return;
        if (string.IsNullOrEmpty(updateInfo.DownloadUrl)) return;
        if (!IsNewerVersion(updateInfo.LatestVersion, Constants.AgentVersion)) return;

        // ── Channel + rollout-percentage gate ──
        //
        // Two layers:
        //   1. Channel match — hard gate. Local channel must match the channel
        //      the builder set when publishing this update. dev↛prod, etc.
        //   2. Rollout percentage — cohort gate. Deterministic per-agentId
        //      bucket (stable across restarts) lets the control plane ramp
        //      updates from 10% → 25% → 50% → 100%.
        //
        // Both checks run BEFORE the failure-state check so an excluded
        // agent doesn't report a failure for an update it wasn't eligible
        // to install anyway.
        string agentId = CredentialStore.Load()?.AgentId ?? "";
        string localChannel = LocalChannelOverride.GetEffectiveChannel();
        if (!IsAgentEligibleForUpdate(agentId, localChannel, updateInfo.Channel, updateInfo.RolloutPct))
        {
            var bucket = ComputeAgentBucket(agentId);
            _log.Agent($"[Update] Skipping {updateInfo.LatestVersion} — " +
                       $"channel={updateInfo.Channel ?? "<null>"}/local={localChannel} " +
                       $"rolloutPct={updateInfo.RolloutPct?.ToString() ?? "<null>"} agentBucket={bucket}");
            return;
        }

        // ── Failure-state refusal check (FAIL-QUEUE POISONING defence) ──
        //
        // The risk: the control plane keeps re-assigning failed updates
        // indefinitely, draining resources on fleet devices. A persistent
        // refusal counter lets the agent break the loop locally.
        //
        // Pattern: load failure-state; if (requested version == last failed
        // version) AND attemptCount ≥ MaxInstallAttempts AND the update is
        // NOT mandatory, refuse to install and report a final failed status
        // so the UI shows the block.
        var failureState = LoadFailureState();
        // If this returns true, failureState is non-null, which the null-forgiving uses below rely
        // on. Mandatory updates bypass the refusal entirely.
        if (ShouldRefuseUpdate(updateInfo.LatestVersion, updateInfo.Sha256, failureState, MaxInstallAttempts, updateInfo.Mandatory))
        {
            _log.Warning($"[Update] Refusing v{updateInfo.LatestVersion} — {failureState!.AttemptCount}/{MaxInstallAttempts} attempts failed, " +
                         $"last at {failureState.FailedAt}: {failureState.Reason}");
            await ReportStatus(updateInfo.UpdateId, "failed", 0,
                $"Refused after {failureState.AttemptCount} attempt(s): {failureState.Reason}");
            return;
        }

        // This atomic 0→1 swap lets only one concurrent CheckAndApply proceed. The finally block
        // resets it to 0 on every exit path.
        if (Interlocked.CompareExchange(ref _updateInProgress, 1, 0) != 0)
        {
            _log.Agent("[Update] Already in progress, skipping");
            return;
        }

        try
        {
            _log.Agent($"[Update] Available: {Constants.AgentVersion} → {updateInfo.LatestVersion}");
            // Carry the prior failure count forward so a re-attempt cycles the
            // same version+sha into the persistent record. This gives the
            // bridge reconciler the counter it needs without clearing the
            // attempt count on every re-install.
            var priorAttempts = CarryForwardAttemptCount(updateInfo.LatestVersion, updateInfo.Sha256, failureState);
            await PerformUpdate(updateInfo, priorAttempts);
        }
        catch (Exception ex)
        {
            _log.Error($"[Update] Failed: {ex.Message}");
            await ReportStatus(updateInfo.UpdateId, "failed", 0, ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _updateInProgress, 0);
        }
    }

    private async Task PerformUpdate(AgentUpdateInfo info, int priorAttemptCount)
    {
        Directory.CreateDirectory(_updateDir);
        Directory.CreateDirectory(_backupDir);

        var installerPath = Path.Combine(_updateDir, $"AlriVio-Agent-{info.LatestVersion}.exe");

        // ── Step 1: Download ──
        await ReportStatus(info.UpdateId, "downloading", 0);

        var downloadUrl = info.DownloadUrl!;
        // A relative path such as "/agent/x.exe" is resolved against the control-plane host plus
        // "/api/v2". An absolute URL is used as given. The path of the control-plane URL is
        // dropped.
        if (downloadUrl.StartsWith("/") && !string.IsNullOrEmpty(_controlPlaneUrl))
        {
            var cpUri = new Uri(_controlPlaneUrl);
            var isDefaultPort = cpUri.Port == 80 || cpUri.Port == 443;
            downloadUrl = cpUri.Scheme + "://" + cpUri.Host +
                (isDefaultPort ? "" : ":" + cpUri.Port) + "/api/v2" + downloadUrl;
        }

        // Only the first 80 characters are logged, which keeps long signed query strings out of
        // the log.
        _log.Agent($"[Update] Downloading from {downloadUrl[..Math.Min(80, downloadUrl.Length)]}...");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory. The 10-minute timeout covers the full download.
            using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the total stays 0 and no intermediate progress is
            // reported.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            using var downloadStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = File.Create(installerPath);

            var buffer = new byte[81920];
            long bytesRead = 0;
            int read;
            int lastReportedProgress = 0;
            while ((read = await downloadStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, read);
                bytesRead += read;

                // Report progress every 10%
                if (totalBytes > 0)
                {
                    // Progress is reported only when it reaches the last reported value plus 10. A
                    // single large chunk can jump from 0 to 37, and the next report then waits
                    // until 47.
                    var progress = (int)(bytesRead * 100 / totalBytes);
                    if (progress >= lastReportedProgress + 10)
                    {
                        lastReportedProgress = progress;
                        await ReportStatus(info.UpdateId, "downloading", progress);
                    }
                }
            }

            // Integer division truncates, so anything under 1 MB logs as 0MB.
            _log.Agent($"[Update] Downloaded {bytesRead / 1024 / 1024}MB");
        }
        catch (Exception ex)
        {
            Cleanup(installerPath);
            throw new InvalidOperationException($"Download failed: {ex.Message}", ex);
        }

        // ── Step 2: Verify ──
        await ReportStatus(info.UpdateId, "verifying", 0);

        // PE header check
        try
        {
            var header = new byte[2];
            using (var stream = File.OpenRead(installerPath))
            {
                // ReadExactlyAsync throws on a file shorter than 2 bytes. That exception is
                // wrapped as a PE verification failure below.
                await stream.ReadExactlyAsync(header);
            }

            if (!LooksLikeWindowsExecutable(header))
            {
                Cleanup(installerPath);
                throw new InvalidOperationException("Downloaded file is not a valid Windows executable");
            }
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex)
        {
            Cleanup(installerPath);
            throw new InvalidOperationException($"PE verification failed: {ex.Message}", ex);
        }

        // SHA256 check — empty hash means fail-closed. We never install
        // an unverified installer; a missing hash means the control plane
        // didn't include one, which would be a server-side bug.
        if (string.IsNullOrEmpty(info.Sha256))
        {
            Cleanup(installerPath);
            throw new InvalidOperationException(
                "SHA256 hash missing from server response — refusing to install unverified update");
        }

        using (var sha = SHA256.Create())
        await using (var stream = File.OpenRead(installerPath))
        {
            var hashBytes = await sha.ComputeHashAsync(stream);
            // The hash is lower-cased hex, but the compare is case-insensitive anyway, so an
            // upper-case expected hash also matches.
            var hashStr = Convert.ToHexString(hashBytes).ToLowerInvariant();

            if (!Sha256Matches(hashStr, info.Sha256))
            {
                Cleanup(installerPath);
                throw new InvalidOperationException(
                    $"SHA256 mismatch: expected {info.Sha256}, got {hashStr}");
            }
            else
            {
                _log.Agent("[Update] SHA256 verified");
            }
        }

        await ReportStatus(info.UpdateId, "verifying", 50);

        // Authenticode signature check. Refuses to install when the
        // verifier does not accept the installer's signature.
        var authCheck = AuthenticodeVerifier.Verify(installerPath);
        if (!authCheck.Ok)
        {
            Cleanup(installerPath);
            throw new InvalidOperationException($"Authenticode verification failed: {authCheck.Detail}");
        }
        _log.Agent($"[Update] Authenticode verified — {authCheck.Detail}");

        // ── Step 3: Backup ──
        try { BackupCurrentVersion(); }
        catch (Exception ex) { _log.Warning($"[Update] Backup failed (continuing): {ex.Message}"); }

        // ── Step 4: Install ──
        await ReportStatus(info.UpdateId, "installing", 0);
        _log.Agent($"[Update] Installing v{info.LatestVersion}...");

        // Write the pending-install bridge file BEFORE the installer
        // launches. The bridge is the only signal the next agent process
        // gets to reconcile the outcome of the install.
        WritePendingInstallState(info.LatestVersion!, info.Sha256, info.UpdateId, priorAttemptCount);
        // Count this attempt up front so a later heartbeat in this same process sees it. A
        // successful install clears the record on the next startup.
        PersistFailureState(info.LatestVersion!, info.Sha256, priorAttemptCount + 1,
            "install_not_confirmed");

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName         = installerPath,
                Arguments        = "/S",
                UseShellExecute  = false,
                CreateNoWindow   = true,
            };
            // Only the launch is awaited, not the installer's exit. A successful start is not
            // treated as a successful install; the next startup decides that.
            var proc = Process.Start(psi);
            _log.Agent($"[Update] Installer launched (PID {proc?.Id}). Service will restart.");
        }
        catch (Exception ex)
        {
            // Installer never spawned — clear the pending state immediately
            // so a subsequent agent run doesn't mistake the absent installer
            // for a crash. Record the failure ourselves.
            ClearPendingInstallState();
            // The launch failure counts as one attempt on top of the carried-forward count. After
            // MaxInstallAttempts such failures, non-mandatory retries of this version and build
            // are refused.
            PersistFailureState(info.LatestVersion!, info.Sha256, priorAttemptCount + 1,
                $"launch_failed: {ex.Message}");
            throw new InvalidOperationException($"Installer launch failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reconcile the outcome of the previous agent's installer run.
    /// Called once at agent startup, before AgentRuntime.RunAsync. Reads
    /// the pending-install bridge file (if present):
    ///   - If running version matches expected → install succeeded, clear pending state.
    ///   - If running version doesn't match → install crashed/aborted, record failure.
    /// A rollback to an OLDER version still records the failure of the
    /// INTENDED NEW version, so we don't infinitely retry the same hash.
    /// </summary>
    public void ReconcilePendingUpdate()
    {
        try
        {
            if (!File.Exists(PendingInstallPath))
                return; // No pending install — nothing to reconcile.

            var json = File.ReadAllText(PendingInstallPath);
            var pending = JsonSerializer.Deserialize<PendingInstallState>(json);
            // A bridge file that is unreadable as an object, or has no version, is discarded
            // without recording any failure.
            if (pending == null || string.IsNullOrEmpty(pending.ExpectedVersion))
            {
                ClearPendingInstallState();
                return;
            }

            // Constants.AgentVersion is now the version of the newly started process. A match
            // means the installer replaced the binaries.
            var failure = ReconcileResult(Constants.AgentVersion, pending);

            // Stash a report for the next UpdateAsync tick to flush. We do
            // NOT call ReportStatus here because _cmdWs is unset until the
            // runtime constructs its loops, which happens after ReconcilePendingUpdate.
            if (failure == null)
            {
                // Install completed successfully.
                _log.Agent($"[Update] Reconcile: install of v{pending.ExpectedVersion} succeeded");
                ClearPendingInstallState();
                // The failure record is cleared only if it belongs to the version that just
                // succeeded. A record for some other version stays.
                ClearFailureStateIfMatches(pending.ExpectedVersion!);
                if (!string.IsNullOrEmpty(pending.UpdateId))
                    _postInstallReport = (pending.UpdateId, "completed", null);
            }
            else
            {
                _log.Error($"[Update] Reconcile: install of v{pending.ExpectedVersion} did not complete " +
                           $"(running v{Constants.AgentVersion}) — recording failure to refuse retries");
                // The failure is persisted before the bridge file is deleted. If this process dies
                // in between, the next startup reconciles again instead of losing the failure.
                PersistFailureStateRecord(failure);
                ClearPendingInstallState();
                if (!string.IsNullOrEmpty(pending.UpdateId))
                    _postInstallReport = (pending.UpdateId, "failed", failure.Reason);
            }
        }
        catch (Exception ex)
        {
            _log.Error($"[Update] Reconcile failed: {ex.Message}");
            // Conservative: don't clear the pending state on reconcile error;
            // the next startup gets another chance.
        }
    }

    /// <summary>
    /// Flush any deferred post-install status report. Called from UpdateAsync
    /// immediately after starting the WS loops. Idempotent.
    /// </summary>
    public async Task FlushPostInstallReportAsync()
    {
        // The report is taken and cleared before sending, so a second call does nothing. A send
        // that fails is not retried.
        var report = _postInstallReport;
        if (report == null) return;
        _postInstallReport = null;
        var (updateId, status, error) = report.Value;
        try
        {
            await ReportStatus(updateId, status, status == "completed" ? 100 : 0, error);
            _log.Agent($"[Update] Post-install report flushed: updateId={updateId} status={status}");
        }
        catch (Exception ex)
        {
            _log.Error($"[Update] FlushPostInstallReportAsync failed: {ex.Message}");
        }
    }

    private void WritePendingInstallState(string expectedVersion, string? expectedSha256, string? updateId,
        int priorAttemptCount)
    {
        try
        {
            Directory.CreateDirectory(Constants.StateDir);
            var state = new PendingInstallState
            {
                ExpectedVersion    = expectedVersion,
                ExpectedSha256     = expectedSha256 ?? "",
                AttemptedAt        = DateTime.UtcNow.ToString("O"),
                UpdateId           = updateId ?? "",
                PriorAttemptCount  = priorAttemptCount,
            };
            File.WriteAllText(PendingInstallPath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex)
        {
            _log.Warning($"[Update] WritePendingInstallState failed: {ex.Message}");
        }
    }

    private void ClearPendingInstallState()
    {
        try { if (File.Exists(PendingInstallPath)) File.Delete(PendingInstallPath); }
        catch (Exception ex) { _log.Warning($"[Update] ClearPendingInstallState failed: {ex.Message}"); }
    }

    /// <summary>
    /// Persist a failure record. Called from PerformUpdate before the
    /// installer launches and on its launch-time exception path.
    /// </summary>
    internal void PersistFailureState(string failedVersion, string failedSha256, int attemptCount, string reason)
    {
        var failure = new UpdateFailureState
        {
            LastFailedVersion = failedVersion,
            LastFailedSha256  = failedSha256 ?? "",
            AttemptCount      = attemptCount,
            FailedAt          = DateTime.UtcNow.ToString("O"),
            Reason            = reason,
        };
        PersistFailureStateRecord(failure);
    }

    private void PersistFailureStateRecord(UpdateFailureState failure)
    {
        try
        {
            Directory.CreateDirectory(Constants.StateDir);
            // The whole file is overwritten, so only the most recent failed version is remembered.
            // A failure of another version resets the record.
            File.WriteAllText(FailureStatePath, JsonSerializer.Serialize(failure));
        }
        catch (Exception ex)
        {
            _log.Error($"[Update] PersistFailureState failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Load the persistent failure-state. Absent / corrupt file results in
    /// null — callers treat null as "no known failures" so a new install
    /// with no state file proceeds normally.
    /// </summary>
    internal UpdateFailureState? LoadFailureState()
    {
        try
        {
            // An absent or corrupt file both give null, which ShouldRefuseUpdate treats as no
            // recorded failure.
            if (!File.Exists(FailureStatePath)) return null;
            var json = File.ReadAllText(FailureStatePath);
            return JsonSerializer.Deserialize<UpdateFailureState>(json);
        }
        catch
        {
            // Corrupt state file — fail safe by returning null so the install
            // can proceed (and re-write a fresh file).
            return null;
        }
    }

    /// <summary>Clear the persistent failure-state after a confirmed successful install.</summary>
    private void ClearFailureStateIfMatches(string version)
    {
        try
        {
            var state = LoadFailureState();
            if (state == null) return;
            // Only clear when the recorded failure is the version that just
            // succeeded.
            if (!string.Equals(NormalizeVersion(state.LastFailedVersion), NormalizeVersion(version),
                StringComparison.Ordinal))
            {
                return;
            }
            if (File.Exists(FailureStatePath))
                File.Delete(FailureStatePath);
        }
        catch { /* best-effort cleanup */ }
    }

    /// <summary>
    /// Refuse to install when the requested target matches the last failed
    /// version AND the attempt counter has hit the limit AND the install is
    /// not forced. The bypass is intentional: a forced update lets an admin
    /// override the guard when shipping a fix to the same version that
    /// failed — standard practice for "fix and redeploy the new build."
    /// </summary>
    internal static bool ShouldRefuseUpdate(
        string requestedVersion,
        string? requestedSha256,
        UpdateFailureState? failureState,
        int maxAttempts,
        bool force)
    {
        if (force) return false;
        if (failureState == null) return false;
        // A record with no version, such as from an empty JSON object, never blocks an install.
        if (string.IsNullOrEmpty(failureState.LastFailedVersion)) return false;

        // Match on the version string alone first. If the requested version
        // is different we don't carry over the failure state — a new version
        // gets a fresh attempt budget by design.
        if (!SameVersion(failureState.LastFailedVersion, requestedVersion))
            return false;

        // Compare SHA when both available. SHA mismatch on the same version
        // means the build was rebuilt with a different binary — that's
        // effectively a new install, so reset the counter.
        if (!SameSha(failureState.LastFailedSha256, requestedSha256))
            return false;

        // With MaxInstallAttempts at 3, a stored AttemptCount of 3 or more refuses the update; 2
        // still allows one more try.
        return failureState.AttemptCount >= maxAttempts;
    }

    /// <summary>
    /// Carry the prior attempt-count for THIS version forward into the new
    /// pending state. Resets to 0 if the requested version differs from the
    /// last failed version, or if the SHA changed (treated as a new build).
    /// </summary>
    internal static int CarryForwardAttemptCount(string version, string? sha, UpdateFailureState? prior)
    {
        if (prior == null) return 0;
        if (!SameVersion(prior.LastFailedVersion, version)) return 0;
        if (!SameSha(prior.LastFailedSha256, sha)) return 0;
        return prior.AttemptCount;
    }

    /// <summary>
    /// Null becomes "", and two missing versions compare equal.
    /// </summary>
    private static bool SameVersion(string? a, string? b) =>
        string.Equals(NormalizeVersion(a ?? ""), NormalizeVersion(b ?? ""), StringComparison.Ordinal);

    private static bool SameSha(string? recordedSha, string? requestedSha)
    {
        // Empty SHA on either side falls back to version-only match. This
        // covers the legacy path where an older control plane may not
        // include sha256 in heartbeat responses.
        if (string.IsNullOrEmpty(recordedSha)) return true;
        // An empty hash on either side counts as a match. Failures are then keyed on the version
        // alone, so a rebuild without a hash inherits the old count.
        if (string.IsNullOrEmpty(requestedSha)) return true;
        return string.Equals(recordedSha, requestedSha, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pure reconcile decision function — testable without touching the
    /// filesystem. Returns null when the install succeeded
    /// (running = expected); returns a new failure record when the install
    /// did NOT complete (running != expected).
    /// </summary>
    internal static UpdateFailureState? ReconcileResult(string runningVersion, PendingInstallState pending)
    {
        // An empty expected version is treated as success. ReconcilePendingUpdate filters this
        // case out before calling.
        if (string.IsNullOrEmpty(pending.ExpectedVersion)) return null;

        // Happy path: the running agent is the version we intended to
        // install. The installer did its job.
        if (SameVersion(pending.ExpectedVersion, runningVersion))
            return null;

        // The running version is NOT what we attempted. The install did
        // not complete. Record a failure keyed to the EXPECTED version so
        // subsequent retries are bounded.
        return new UpdateFailureState
        {
            LastFailedVersion = pending.ExpectedVersion,
            LastFailedSha256  = pending.ExpectedSha256,
            AttemptCount      = pending.PriorAttemptCount + 1,
            FailedAt          = DateTime.UtcNow.ToString("O"),
            Reason            = $"install_did_not_complete (running={runningVersion})",
        };
    }

    // Report update status back to control plane
    private async Task ReportStatus(string? updateId, string status, int progress, string? error = null)
    {
        // Without an updateId nothing is published on either channel.
        if (string.IsNullOrEmpty(updateId)) return;

        // Map REST status to UpdateProgressStatus enum for NATS publish
        var natsStatus = status switch
        {
            "downloading" => Alrivio.Agent.V1.UpdateProgressStatus.Downloading,
            "verifying"   => Alrivio.Agent.V1.UpdateProgressStatus.Verifying,
            "installing"  => Alrivio.Agent.V1.UpdateProgressStatus.Installing,
            "restarting"  => Alrivio.Agent.V1.UpdateProgressStatus.Restarting,
            "completed"   => Alrivio.Agent.V1.UpdateProgressStatus.Completed,
            "failed"      => Alrivio.Agent.V1.UpdateProgressStatus.Failed,
            _             => Alrivio.Agent.V1.UpdateProgressStatus.Unspecified
        };

        // Parallel-publish to NATS.
        try
        {
            await NatsEventPublisher.PublishUpdateStatusAsync(
                updateId, natsStatus, (uint)Math.Max(0, Math.Min(100, progress)), status, error);
        }
        catch { }

        // Feature flag gate: the WS update_status emit only runs when
        // explicitly enabled.
        if (Environment.GetEnvironmentVariable("ALRIVIO_WS_UPDATESTATUS_ENABLED") != "true") return;
        if (_cmdWs == null) return;
        try
        {
            await _cmdWs.SendAsync("update_status", new
            {
                updateId, status, progress,
                version = Constants.AgentVersion,
                message = (string?)null,
                error
            });
        }
        catch { }
    }

    private void BackupCurrentVersion()
    {
        var exePath = AppContext.BaseDirectory;
        // Backups are keyed by the running version, so re-backing up the same version replaces its
        // folder completely.
        var backupTarget = Path.Combine(_backupDir, $"v{Constants.AgentVersion}");

        if (Directory.Exists(backupTarget))
            Directory.Delete(backupTarget, true);

        Directory.CreateDirectory(backupTarget);

        // Copy current executables and DLLs
        foreach (var f in Directory.GetFiles(exePath, "*.exe"))
            File.Copy(f, Path.Combine(backupTarget, Path.GetFileName(f)), true);
        foreach (var f in Directory.GetFiles(exePath, "*.dll"))
            File.Copy(f, Path.Combine(backupTarget, Path.GetFileName(f)), true);

        // Copy version.json
        var vj = Path.Combine(exePath, "version.json");
        if (File.Exists(vj))
            File.Copy(vj, Path.Combine(backupTarget, "version.json"), true);

        _log.Agent($"[Update] Current version backed up to {backupTarget}");
    }

    private static void Cleanup(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>Delete downloaded installers and all but the newest backup.</summary>
    public void CleanupOldUpdates()
    {
        try
        {
            if (Directory.Exists(_updateDir))
            {
                // Every downloaded installer is deleted, including one for the version just
                // installed.
                var files = Directory.GetFiles(_updateDir, "AlriVio-Agent-*.exe");
                foreach (var f in files)
                    try { File.Delete(f); } catch { }
                if (files.Length > 0)
                    _log.Agent($"[Update] Cleaned {files.Length} old installer(s)");
            }

            // Keep only 1 backup
            if (Directory.Exists(_backupDir))
            {
                var backups = SortBackupDirsByVersionDescending(Directory.GetDirectories(_backupDir));
                // Index 0 is the highest parsed version and is kept; all older backups are
                // deleted.
                for (int i = 1; i < backups.Count; i++)
                    try { Directory.Delete(backups[i], true); } catch { }
                if (backups.Count > 1)
                    _log.Agent($"[Update] Cleaned {backups.Count - 1} old backup(s), kept {Path.GetFileName(backups[0])}");
            }
        }
        catch (Exception ex) { _log.Warning($"[Update] Cleanup error (non-fatal): {ex.Message}"); }
    }

    internal static bool IsNewerVersion(string newVersion, string currentVersion)
    {
        try
        {
            var n = Version.Parse(NormalizeVersion(newVersion));
            var c = Version.Parse(NormalizeVersion(currentVersion));
            // Unparseable versions on either side count as not newer, so a malformed LatestVersion
            // never triggers an update.
            return n > c;
        }
        catch { return false; }
    }

    // Normalize 2-part version (1.0) to 3-part (1.0.0)
    internal static string NormalizeVersion(string v)
    {
        // Every leading v or V is stripped, so "vv1" gives "1.0.0". Four-part versions pass
        // through unchanged.
        v = v.TrimStart('v', 'V');
        var parts = v.Split('.');
        return parts.Length switch
        {
            1 => $"{parts[0]}.0.0",
            2 => $"{parts[0]}.{parts[1]}.0",
            _ => v
        };
    }

    internal static bool LooksLikeWindowsExecutable(ReadOnlySpan<byte> header) =>
        header.Length >= 2 && header[0] == (byte)'M' && header[1] == (byte)'Z';

    /// <summary>
    /// Decide whether this agent is allowed to install an update given
    /// (a) channel match against its locally-configured channel, and
    /// (b) deterministic rollout-percentage bucketing.
    ///
    /// Channel gate: server's published channel must match the agent's
    ///               locally-configured channel (case-insensitive). A dev
    ///               agent won't install a prod update and vice versa.
    ///
    /// Rollout gate: rolloutPct of 100 means everyone is eligible. Lower
    ///               values cohort by a stable hash of agentId mod 100,
    ///               so the same agent always lands in the same bucket.
    ///
    /// Fail-OPEN on missing channel/rolloutPct — a server that doesn't
    /// publish a channel makes every agent eligible.
    /// </summary>
    internal static bool IsAgentEligibleForUpdate(
        string? agentId,
        string localChannel,
        string? serverChannel,
        int? rolloutPct)
    {
        // A null serverChannel (older server without the metadata) makes
        // the agent eligible outright.
        if (serverChannel == null) return true;

        // Both sides are trimmed and compared case-insensitively, so " Prod" matches "prod". An
        // empty local channel only matches an empty or blank server channel.
        if (!string.Equals(serverChannel.Trim(), localChannel.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Rollout gate. null or >= 100 = everyone. Otherwise bucket the
        // agent into 0-99 deterministically and compare.
        if (rolloutPct == null || rolloutPct >= 100) return true;
        // Zero or a negative percentage excludes every agent, even those in bucket 0.
        if (rolloutPct <= 0) return false; // Operator paused rollout entirely

        var bucket = ComputeAgentBucket(agentId);
        // Strict less-than gives exactly rolloutPct buckets. At 25, buckets 0-24 install and 25-99
        // wait, and raising the percentage only ever adds agents.
        return bucket < rolloutPct;
    }

    /// <summary>
    /// Compute a 0-99 bucket from an agent id, deterministic and stable.
    /// The same agent always hits the same bucket so ramping from
    /// 10% → 25% → 50% is monotonic.
    /// </summary>
    internal static int ComputeAgentBucket(string? agentId)
    {
        // With no id every agent falls into bucket 0, the first cohort. It is eligible at any
        // percentage above zero.
        if (string.IsNullOrEmpty(agentId)) return 0;
        var hash = Hashing.StableHash(agentId);
        // Math.Abs(int.MinValue) overflows, so that one hash maps to bucket 0 instead of throwing.
        // Otherwise |hash| % 100 gives 0-99; a hash of -1234 gives bucket 34.
        return (int)((uint)(hash == int.MinValue ? 0 : Math.Abs(hash)) % 100);
    }

    /// <summary>
    /// Case-insensitive compare of hex SHA256 strings.
    /// </summary>
    internal static bool Sha256Matches(string computedHex, string expectedHex) =>
        string.Equals(computedHex, expectedHex, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sort backup directory paths newest → oldest, parsing the version out
    /// of the directory name. Version-aware sort so v9 doesn't sort after v10.
    /// Directories like `v9.0.0` are normalized to `9.0.0` before parsing;
    /// unparseable names sort as 0.0.
    /// </summary>
    internal static IReadOnlyList<string> SortBackupDirsByVersionDescending(IEnumerable<string> dirPaths) =>
        dirPaths.OrderByDescending(d =>
            {
                var name = Path.GetFileName(d).TrimStart('v', 'V');
                // An unparseable name sorts as 0.0, below every real version, so it is deleted
                // first.
                return System.Version.TryParse(name, out var v) ? v : new System.Version(0, 0);
            })
            .ToArray();
}

/// <summary>
/// Sticky refusal record persisted at update-failures.json in the state directory.
/// Read on every update attempt; written by both the running agent
/// (on install launch failure) and the next launch's reconcile pass
/// (on install non-completion).
/// </summary>
public sealed class UpdateFailureState
{
    [JsonPropertyName("lastFailedVersion")] public string LastFailedVersion { get; set; } = "";
    [JsonPropertyName("lastFailedSha256")]  public string LastFailedSha256  { get; set; } = "";
    [JsonPropertyName("attemptCount")]      public int    AttemptCount      { get; set; }
    [JsonPropertyName("failedAt")]          public string FailedAt          { get; set; } = "";
    [JsonPropertyName("reason")]            public string Reason            { get; set; } = "";
}

/// <summary>
/// Pending-install bridge file written by the running agent immediately
/// before launching the installer. Read on the next agent startup before
/// AgentRuntime.RunAsync is entered. The version+sha the running agent
/// INTENDED to install is what gets compared on the reconcile pass.
/// </summary>
public sealed class PendingInstallState
{
    [JsonPropertyName("expectedVersion")]      public string ExpectedVersion     { get; set; } = "";
    [JsonPropertyName("expectedSha256")]       public string ExpectedSha256      { get; set; } = "";
    [JsonPropertyName("attemptedAt")]          public string AttemptedAt         { get; set; } = "";
    [JsonPropertyName("updateId")]             public string UpdateId            { get; set; } = "";
    [JsonPropertyName("priorAttemptCount")]    public int    PriorAttemptCount   { get; set; }
}

public sealed class BackupConfigPoller : IDisposable
{
    private readonly Logger _log = Logger.Instance;
    private Timer? _timer;
    private string? _cachedConfigHash;
    private readonly CommandWebSocketManager _ws;
    private readonly string _agentId;
    private readonly Action<JsonElement>? _onConfigUpdated;

    public BackupConfigPoller(CommandWebSocketManager ws, string agentId, Action<JsonElement>? onConfigUpdated)
    {
        _ws = ws;
        _agentId = agentId;
        _onConfigUpdated = onConfigUpdated;

        // Load cached hash from disk if present
        if (File.Exists(Constants.BackupConfigPath))
        {
            try
            {
                var encrypted = File.ReadAllBytes(Constants.BackupConfigPath);
                // The cache is encrypted at machine scope, so any account on this machine can
                // decrypt it. A file that fails to decrypt leaves the hash null, and the next poll
                // requests a full config.
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(decrypted));
                if (doc.RootElement.TryGetProperty("configHash", out var h))
                    _cachedConfigHash = h.GetString();
            }
            catch { /* corrupted cache, will re-fetch */ }
        }
    }

    public void Start()
    {
        // The first poll runs immediately, then every 5 minutes. Timer callbacks don't wait for
        // each other, so a slow poll can overlap the next one.
        _timer = new Timer(async _ => await PollAsync(), null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
        _log.Agent("[ConfigPoller] Started, polling every 5 min");
    }

    private async Task PollAsync()
    {
        try
        {
            JsonElement payload;

            if (NatsRequestReplyClient.IsReady)
            {
                // Primary path: NATS request_reply
                var natsResponse = await NatsRequestReplyClient.GetBackupConfigAsync();
                if (string.IsNullOrEmpty(natsResponse))
                {
                    _log.Agent("[ConfigPoller] NATS get_backup_config returned null/empty");
                    return;
                }
                // The JsonDocument is not disposed because payload stays in use after this point.
                payload = JsonDocument.Parse(natsResponse).RootElement;
            }
            else if (_ws != null)
            {
                // WS fallback
                payload = await _ws.RequestAsync("get_backup_config", new { agentId = _agentId, configHash = _cachedConfigHash });
            }
            else
            {
                _log.Agent("[ConfigPoller] Skipping tick — NATS not ready and no WS fallback");
                return;
            }

            // A null or missing payload is taken to mean the config has not changed.
            if (payload.ValueKind == JsonValueKind.Null || payload.ValueKind == JsonValueKind.Undefined)
            {
                _log.Agent("[ConfigPoller] Config unchanged");
                return;
            }

            // Check if unchanged
            if (payload.TryGetProperty("unchanged", out var unch) && unch.GetBoolean())
            {
                _log.Agent("[ConfigPoller] Config unchanged (hash match)");
                return;
            }

            // New config — persist encrypted
            var configJson = payload.GetRawText();
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(configJson), null, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.BackupConfigPath)!);
            // The file is written before the hash and callback are updated. If the write throws,
            // the old hash stays and the next poll fetches the config again.
            await File.WriteAllBytesAsync(Constants.BackupConfigPath, encrypted);

            if (payload.TryGetProperty("configHash", out var newHash))
                _cachedConfigHash = newHash.GetString();

            _log.Agent("[ConfigPoller] Config updated and saved");
            _onConfigUpdated?.Invoke(payload);
        }
        catch (Exception ex)
        {
            _log.Error($"[ConfigPoller] Poll error: {ex.Message}");
        }
    }

    public static JsonElement? LoadCachedConfig()
    {
        try
        {
            if (!File.Exists(Constants.BackupConfigPath)) return null;
            var encrypted = File.ReadAllBytes(Constants.BackupConfigPath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
            // Clone detaches the element from the parsed document, so it stays valid after this
            // method returns.
            return JsonDocument.Parse(Encoding.UTF8.GetString(decrypted)).RootElement.Clone();
        }
        catch { return null; }
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
