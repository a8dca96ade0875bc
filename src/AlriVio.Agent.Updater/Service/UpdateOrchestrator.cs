using System.IO.Pipes;
using System.Runtime.Versioning;
using System.ServiceProcess;
using AlriVio.Agent.Updater.Crypto;
using AlriVio.Agent.Updater.Logging;
using AlriVio.Agent.Updater.Models;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Orchestrates the full apply sequence:
///   1. downloading → CDN download + SHA verify + Authenticode verify
///   2. stopping    → ServiceController.Stop on AlriVioAgent
///   3. installing  → silent installer run, atomic junction swap
///   4. starting    → ServiceController.Start
///   5. probation   — HealthMonitor watches the main agent
///   6. healthy     → state store records the new version as succeeded
///
/// On failed probation → run the rollback subroutine:
///   stop main service → swap junction back to the previous target → start main service → outcome=RolledBack.
/// Any other error ends the run with outcome=Failed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdateOrchestrator
{
    private readonly StateStore                  _state;
    private readonly CdnClient                   _cdn;
    private readonly HealthMonitor               _health;
    private readonly string                      _installRoot;

    public UpdateOrchestrator(StateStore state, CdnClient cdn, HealthMonitor health, string installRoot)
    {
        _state       = state;
        _cdn         = cdn;
        _health      = health;
        _installRoot = installRoot;
    }

    /// <summary>
    /// Run one apply attempt for a verified manifest. Always returns a terminal
    /// <see cref="UpdateOutcome"/>; never throws on install-level failures (those become Failed rows).
    /// </summary>
    public async Task<RunResult> RunAsync(UpdateManifest manifest, string fromVersion, string runId, CancellationToken ct)
    {
        // The run row is written as Pending before any work starts, so a crash in mid-apply leaves
        // a record of the attempt.
        var startedAt = DateTime.UtcNow;
        _state.InsertRun(new UpdateRun(
            Id: runId,
            TargetVersion: manifest.Version,
            FromVersion: fromVersion,
            SourceManifestSha256: manifest.InstallerSha256,
            StartedAtUtc: startedAt,
            FinishedAtUtc: null,
            Outcome: UpdateOutcome.Pending,
            RollbackReason: null));

        string? installerPath = null;
        var versionsDir = Path.Combine(_installRoot, "versions");
        var newVersionDir = Path.Combine(versionsDir, manifest.Version);
        var junctionPath = Path.Combine(_installRoot, "current");
        // The junction target is captured before the install changes anything. Rollback can only
        // return to this value, and it may be null on a flat layout.
        var previousTarget = AtomicSwapper.GetJunctionTarget(junctionPath);

        try
        {
            // ── 1. Download + verify ───────────────────────────────────────────
            Directory.CreateDirectory(versionsDir);
            installerPath = Path.Combine(versionsDir, $"installer-{manifest.Version}.exe");
            await _cdn.DownloadAsync(
                url: manifest.InstallerUrl,
                destinationPath: installerPath,
                expectedSize: manifest.InstallerSize,
                expectedSha256: manifest.InstallerSha256,
                progressPercent: null,
                cancellationToken: ct);

            // ── 1b. Authenticode verification ───────────────────
            var cert = CdnClient.VerifyAuthenticode(installerPath);
            // A rejected signature returns before the agent is stopped, so the running agent is
            // never touched.
            if (!cert.Ok)
            {
                _state.UpdateOutcome(runId, UpdateOutcome.Failed,
                    DateTime.UtcNow, $"authenticode rejected: {cert.Detail}");
                return new RunResult(UpdateOutcome.Failed, $"authenticode: {cert.Detail}");
            }

            // ── 2. Stop main service ───────────────────────────────────────────
            StopServiceGracefully("AlriVioAgent", TimeSpan.FromSeconds(30));

            // ── 3. Silent install ──────────────────────────────────────────────
            FileLogger.Info($"UpdateOrchestrator: launching installer {Path.GetFileName(installerPath)} /S");
            var psi = new System.Diagnostics.ProcessStartInfo(installerPath, "/S")
            {
                UseShellExecute  = false,
                CreateNoWindow   = true,
            };
            // The installer is bounded to 120 s. On timeout the whole process tree is killed so no
            // child installer keeps files locked.
            using (var installer = System.Diagnostics.Process.Start(psi))
            {
                if (installer is null)
                    throw new InvalidOperationException("Process.Start returned null");
                if (!installer.WaitForExit(120_000))
                {
                    try { installer.Kill(entireProcessTree: true); } catch { /* */ }
                    throw new System.TimeoutException("Installer did not finish within 120s");
                }
                if (installer.ExitCode != 0)
                    throw new InvalidOperationException($"Installer exited non-zero: {installer.ExitCode}");
            }

            // ── 4. Atomic junction swap (old → previousTarget; new → versions/<ver>) ──
            // Only applies to the versioned layout. The NSIS install is a flat layout that
            // just extracts files into InstallRoot directly — no junction.
            // Same decision: if `versions/<version>` doesn't exist yet, install in-place and
            // the "new content" is whatever the installer just wrote at InstallRoot.
            if (System.IO.Directory.Exists(newVersionDir))
            {
                // Only the versioned layout gets a swap. If the installer did not create
                // versions/<version>, the files it wrote in place under the install root are what
                // starts next.
                AtomicSwapper.ReplaceJunction(junctionPath, newVersionDir);
                FileLogger.Info($"UpdateOrchestrator: junction → {newVersionDir}");
            }
            else
            {
                FileLogger.Info("UpdateOrchestrator: versioned layout not present — " +
                                 "skipping junction swap (Phase 1 install layout)");
            }

            // ── 5. Probation: write env-var flag + start main service ─
            // Flag goes in MACHINE scope so the freshly-spawned main agent (running as LocalSystem)
            // inherits it. It is cleared again as soon as probation ends.
            Environment.SetEnvironmentVariable("ALRIVIO_PROBATION", "1",
                                                 EnvironmentVariableTarget.Machine);
            // The probation flag must be set at Machine scope before Start, or the new agent
            // process will not inherit it.
            StartService("AlriVioAgent");

            // ── 6. Probation ───────────────────────────────────────────────────
            var probation = manifest.Probation is null
                ? HealthMonitor.Default
                : new HealthMonitor.ProbationConfig(
                    DurationSeconds: manifest.Probation.DurationSeconds,
                    MaxCrashes:      manifest.Probation.MaxCrashes,
                    MaxCrashWindowSeconds: manifest.Probation.MaxCrashWindowSeconds,
                    MainServiceName: "AlriVioAgent");

            // Cancellation during probation propagates to the outer catch. The run is then
            // recorded as Failed, not RolledBack, and no rollback is attempted.
            var probOutcome = await _health.WaitForHealthyAsync(probation, ct);

            // Clear the flag whether healthy or not — we no longer need it.
            Environment.SetEnvironmentVariable("ALRIVIO_PROBATION", null,
                                                 EnvironmentVariableTarget.Machine);

            if (probOutcome == HealthMonitor.ProbationOutcome.Healthy)
            {
                _state.UpdateOutcome(runId, UpdateOutcome.Succeeded, DateTime.UtcNow, rollbackReason: null);
                FileLogger.Info($"UpdateOrchestrator: SUCCESS — agent now on {manifest.Version}");
                return new RunResult(UpdateOutcome.Succeeded, null);
            }

            // ── 7. Probation failed — rollback ────────────────────────────────
            var rollbackReason = probOutcome switch
            {
                HealthMonitor.ProbationOutcome.NoSignal      => "no health signal from main agent within probation window",
                HealthMonitor.ProbationOutcome.RepeatedCrash => "main service crashed repeatedly during probation",
                _                                            => $"probation outcome={probOutcome}",
            };
            FileLogger.Error($"UpdateOrchestrator: probation FAILED ({rollbackReason}) — rolling back");
            // Rollback errors are logged and swallowed, so the outcome is RolledBack even if the
            // agent did not restart.
            try
            {
                StopServiceGracefully("AlriVioAgent", TimeSpan.FromSeconds(30));
                // With no previous target, or one that no longer exists, the junction stays on the
                // new version and only a restart happens.
                if (previousTarget is not null && Directory.Exists(previousTarget))
                {
                    AtomicSwapper.ReplaceJunction(junctionPath, previousTarget);
                    FileLogger.Info($"UpdateOrchestrator: junction rolled back → {previousTarget}");
                }
                StartService("AlriVioAgent");
            }
            catch (Exception restoreEx)
            {
                FileLogger.Error($"UpdateOrchestrator: rollback failed — {restoreEx}");
            }

            // The run is marked RolledBack whether or not the restore steps succeeded.
            _state.UpdateOutcome(runId, UpdateOutcome.RolledBack, DateTime.UtcNow, rollbackReason);
            return new RunResult(UpdateOutcome.RolledBack, rollbackReason);
        }
        catch (Exception ex)
        {
            FileLogger.Error($"UpdateOrchestrator: unrecoverable — {ex}");
            _state.UpdateOutcome(runId, UpdateOutcome.Failed, DateTime.UtcNow, ex.Message);
            return new RunResult(UpdateOutcome.Failed, ex.Message);
        }
        finally
        {
            // Cleanup: clear probation flag if some path bypassed it.
            Environment.SetEnvironmentVariable("ALRIVIO_PROBATION", null,
                                                 EnvironmentVariableTarget.Machine);
            // Delete the downloaded installer on success / explicit rollback — nothing else references it.
            try
            {
                if (installerPath is not null && File.Exists(installerPath))
                {
                    // The stored outcome is re-read from the state store rather than tracked
                    // locally. A Failed installer stays on disk for inspection.
                    var run = _state.GetById(runId);
                    if (run?.Outcome is UpdateOutcome.Succeeded or UpdateOutcome.RolledBack)
                        File.Delete(installerPath);
                }
            }
            catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Stop failures, including a wait timeout, are only logged. The install then proceeds with the
    /// service possibly still running.
    /// </summary>
    private static void StopServiceGracefully(string serviceName, TimeSpan timeout)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Stopped) return;
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }
        catch (Exception ex)
        {
            FileLogger.Warn($"UpdateOrchestrator: stop {serviceName} — {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike stop, a start failure is rethrown. During apply this becomes a Failed outcome, and
    /// during rollback it is caught by the rollback handler.
    /// </summary>
    private static void StartService(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
        catch (Exception ex)
        {
            FileLogger.Error($"UpdateOrchestrator: start {serviceName} — {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Outcome is terminal. Reason is null only on success.
    /// </summary>
    public sealed record RunResult(UpdateOutcome Outcome, string? Reason);
}
