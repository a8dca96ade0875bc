using System.Runtime.Versioning;
using AlriVio.Agent.Updater.Config;
using AlriVio.Agent.Updater.Logging;
using AlriVio.Agent.Updater.Models;
using AlriVio.Agent.Updater.Service.Ipc;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Updater Windows Service. Runs as LocalSystem, autostart on boot.
///
/// SQLite state store.
/// Manifest poller.
/// Staging / verification / atomic swap.
/// Health probation + auto-rollback.
/// Named-pipe IPC server with Force Update.
///
/// The OS lifetime is enforced by the worker + the [WindowsService] shim in Program.cs.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdaterService : BackgroundService
{
    /// <summary>Jittered 30-min poll cadence (±5 min).</summary>
    private const int ManifestPollIntervalSeconds = 1800;
    /// <summary>
    /// The jitter is applied symmetrically. 1800 ± 300 s gives a poll period between 25 and 35
    /// minutes.
    /// </summary>
    private const int ManifestPollJitterSeconds   = 300;

    // Force Update IPC flag. Set by the IPC dispatcher's OnTriggerPollNow callback,
    // consumed by the wait at the end of each ManifestPollLoopAsync iteration. Atomic exchange; no mutex.
    // Swapped from AutoReset event to TaskCompletionSource so the signal is PERSISTENT.
    // AutoReset.Set() before WaitOne() was being lost (Set+Reset both ran while we were in
    // FetchAsync; reset on the next WaitOne, which then fell through to the 30-min Task.Delay).
    // Now: SignalPollWakeup swaps in a fresh TaskCompletionSource on each signal and completes the
    // prior one; ManifestPollLoopAsync snapshots the current TCS before each fetch (and before the
    // idle and settle waits) so the next wait sees a signal fired since then.
    private TaskCompletionSource _pollWakeSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Signal the poll loop to wake early. Called from IpcOpDispatcher's onTriggerPollNow callback on the
    /// IPC accept thread. Persistent via TaskCompletionSource — multiple early signals still
    /// land on the latest TCS; the loop snapshot picks them up correctly.
    /// </summary>
    private void SignalPollWakeup()
    {
        // The fresh TCS is installed before the prior one is completed. A waiter that snapshots
        // after this sees the new, still-pending TCS, while one holding the old TCS wakes.
        var fresh = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var prior = Interlocked.Exchange(ref _pollWakeSignal, fresh);
        // TrySetResult is used because a prior TCS is only ever completed here, once. It never
        // throws on repeated signals.
        prior.TrySetResult();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        FileLogger.Info("Updater service starting");

        try
        {
            // 1. Ensure state directory exists.
            Directory.CreateDirectory(UpdaterConfig.UpdaterDataDir);

            // 2. Open SQLite state store (creates schema on first run).
            var stateStore = new StateStore(UpdaterConfig.StateDbPath);
            stateStore.CreateSchemaIfNeeded();
            FileLogger.Info($"State store ready at {UpdaterConfig.StateDbPath}");

            // 3. IPC dispatcher + named-pipe server.
            //    Listens on \\.\pipe\AlriVio.Updater with Authenticode caller verification.
            // Inject SignalPollWakeup so IPC-triggered polls insta-fire instead of
            // waiting for the 30-min cadence. The signal lands on the shared
            // _pollWakeSignal field which ManifestPollLoopAsync's wait consumes.
            var dispatcher = new IpcOpDispatcher(stateStore, onTriggerPollNow: SignalPollWakeup);
            // The pipe server is disposed when ExecuteAsync returns, including on the
            // Environment.Exit path.
            using var pipe = new NamedPipeServer("AlriVio.Updater", dispatcher);
            FileLogger.Info($"Named pipe server listening on \\\\.\\pipe\\{NamedPipeServer.PipeName}");

            // 4. Run pipe server + 30-min manifest poll loop concurrently. They're independent
            //    units-of-work; pipe server is request/reply on demand, poll is cadence-driven.
            var pipeTask = pipe.RunAsync(stoppingToken);
            // Both loops share stoppingToken, so a host stop ends each of them.
            var pollTask = ManifestPollLoopAsync(stateStore, stoppingToken);

            // Await whichever finishes first — normally neither does until service stop.
            // If EITHER loop exits early WITHOUT a shutdown being requested,
            // that's a bug and we log it loudly + force the process to exit so SCM's
            // failure-actions policy restarts the service with a clean init log.
            var finished = await Task.WhenAny(pipeTask, pollTask);
            // The exception is not rethrown here. It is reported below through finished.Exception
            // when the exit was unexpected.
            try { await finished; } catch { /* surfaced below via stoppingToken */ }

            var why = LoopSupervisor.ClassifyExit(stoppingTokenCancelled: stoppingToken.IsCancellationRequested);
            if (why is LoopExitKind.NormalShutdown)
            {
                FileLogger.Info("Updater service stopping (service stop / host shutdown requested)");
                return;
            }

            // Unexpected exit while service should still be running — log loudly with as much
            // signal as we have, then exit non-zero so SCM's configured recovery actions
            // (setup-service.ps1: 10s/30s/60s, reset=86400) kick in.
            var culprit = ReferenceEquals(finished, pipeTask) ? "pipe-server" : "manifest-poll";
            FileLogger.Error(
                $"UpdaterService: {culprit} loop exited unexpectedly (no shutdown requested) - " +
                $"forcing restart. {finished.Exception?.GetBaseException()}");
            // The exit is non-zero so that the SCM recovery actions restart the service, rather
            // than the host treating the stop as clean.
            Environment.Exit(1);
        }
        catch (OperationCanceledException)
        {
            FileLogger.Info("Updater service stopping (cancellation requested)");
        }
        catch (Exception ex)
        {
            FileLogger.Error($"Updater service crashed: {ex}");
            // Same non-zero exit as a loop failure, so that SCM recovery restarts the service.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Poll loop. Runs forever (until service stop) with a 30-min cadence + jitter.
    /// Each tick:
    ///
    /// 1. Call <see cref="ManifestPoller.FetchAsync"/>.
    /// 2. On change: hand to <see cref="UpdateOrchestrator.RunAsync"/>.
    /// 3. Log outcome. Wait next cadence.
    /// </summary>
    private async Task ManifestPollLoopAsync(StateStore store, CancellationToken ct)
    {
        // Flag the trust gate as permissive. In the field this file MUST NOT exist.
        var trustStaging = System.IO.File.Exists(
            System.IO.Path.Combine(UpdaterConfig.DataDir, "state", "trust-staging-keys"));
        // This is decided once per loop lifetime. Adding or removing the file takes effect only
        // after a service restart.
        if (trustStaging)
        {
            FileLogger.Warn(
                "ManifestPollLoop: staging-key trust ENABLED " +
                "(state/trust-staging-keys present) — accepting staging-signed manifests. " +
                "This must NOT be set on production hosts.");
        }
        var poller = new ManifestPoller(allowStagingKeys: trustStaging);
        // Snapshot of the wake signal: a trigger-poll-now from here on completes it, so the next
        // wait (idle, settle or cadence) returns at once.
        var sig = _pollWakeSignal.Task;
        var manifestUrl = ResolveManifestUrl();
        // With no usable URL the loop waits until stop instead of returning. Returning would trip
        // the unexpected-exit restart in ExecuteAsync. A trigger-poll-now re-reads the settings.
        while (string.IsNullOrEmpty(manifestUrl))
        {
            FileLogger.Info("ManifestPollLoop: no valid manifest URL configured - " +
                             "poll loop idle until reconfigured (re-read on trigger-poll-now)");
            // Cancellation ends this task normally.
            try { await sig.WaitAsync(ct); } catch (OperationCanceledException) { return; }
            manifestUrl = ResolveManifestUrl();
            if (string.IsNullOrEmpty(manifestUrl)) sig = _pollWakeSignal.Task;
        }
        FileLogger.Info($"ManifestPollLoop: starting, url={manifestUrl}");

        // Short settle delay before the first poll, cut short by a trigger.
        await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(60), ct), sig);
        if (ct.IsCancellationRequested) return;

        // Authenticode + Sha256 verification happens at apply time.
        // Constructed per-poll-loop instance; reused across iterations.
        var cdnClient = new CdnClient();

        // Resolve the install root once per loop lifetime. If we can't find a member of the
        // Program Files family that contains a `current` junction or a versions/ dir, treat
        // as a flat NSIS install and skip the orchestrator (just log + move on).
        var installRoot = ResolveInstallRoot();
        UpdateOrchestrator? orchestrator = null;
        // A null orchestrator keeps polling and logging but never applies anything.
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(installRoot))
        {
            orchestrator = new UpdateOrchestrator(
                state: store,
                cdn: cdnClient,
                health: new HealthMonitor(),
                installRoot: installRoot);
            FileLogger.Info($"ManifestPollLoop: orchestrator ready, installRoot={installRoot}");
        }
        else
        {
            FileLogger.Warn("ManifestPollLoop: orchestrator unavailable (non-Windows or install root not found); " +
                             "polls will log + skip applying");
        }

        // An empty agentId or a default version of 0.0.0 still goes to eligibility unchanged.
        var (agentId, channel, runningVersion) = ResolveAgentIdentity();
        FileLogger.Info($"ManifestPollLoop: agentId={agentId} channel={channel} runningVersion={runningVersion}");
        var rng = new Random();

        // Quiet-while-absent — when no manifest has been published for this host yet (the
        // fleet-no-op default state), the control plane returns 404 NO_MANIFEST. Log that
        // ONCE at Info so the status page and the log file both show the updater is alive,
        // then stay quiet until a manifest actually shows up.
        bool manifestAbsentLogged = false;

        while (!ct.IsCancellationRequested)
        {
            // This poll answers every trigger so far; one that arrives during the fetch, jitter or
            // apply completes the fresh snapshot and so cuts the wait below short.
            sig = _pollWakeSignal.Task;
            try
            {
                var result = await poller.FetchAsync(manifestUrl, ct);
                // Only a changed manifest triggers an apply. An unchanged one falls through to the
                // wait with no log.
                if (result.ManifestChanged && result.Manifest is UpdateManifest manifest)
                {
                    // A real manifest is back. Reset the absent-once latch so the NEXT outage
                    // announces itself again — otherwise a later withdraw would go silent forever.
                    manifestAbsentLogged = false;

                    FileLogger.Info(
                        $"ManifestPollLoop: manifest changed → " +
                        $"version={manifest.Version} channel={manifest.Channel} " +
                        $"rolloutPct={manifest.RolloutPct}");

                    if (orchestrator is null)
                    {
                        FileLogger.Warn("ManifestPollLoop: orchestrator unavailable — skipping apply");
                    }
                    else
                    {
                        var eligibility = CohortEvaluator.IsEligible(
                            manifest, agentId, channel, runningVersion, DateTime.UtcNow);
                        if (!eligibility.Eligible)
                        {
                            FileLogger.Info(
                                $"ManifestPollLoop: not eligible for v{manifest.Version} — " +
                                 eligibility.Reason);
                        }
                        else
                        {
                            // The jitter is derived from agentId and version, so the same host
                            // gets the same delay for the same release.
                            var jitter = CohortEvaluator.ComputeJitter(
                                agentId, manifest.Version, manifest.MaxJitterSeconds);
                            if (jitter > TimeSpan.Zero)
                            {
                                FileLogger.Info(
                                    $"ManifestPollLoop: eligible for v{manifest.Version}; " +
                                    $"jitter {jitter.TotalMinutes:F1} min before apply");
                                // Cancellation during jitter leaves the loop before any run row is
                                // written.
                                try { await Task.Delay(jitter, ct); }
                                catch (OperationCanceledException) { break; }
                            }

                            var runId = Guid.NewGuid().ToString();
                            FileLogger.Info($"ManifestPollLoop: applying v{manifest.Version} (runId={runId})");
                            var run = await orchestrator.RunAsync(manifest, runningVersion, runId, ct);
                            FileLogger.Info(
                                $"ManifestPollLoop: apply outcome={run.Outcome} reason={run.Reason ?? "<none>"}");

                            // Refresh runningVersion from disk after an apply attempt (succeeded
                            // or rolled back — either way the on-disk version.json is what's live).
                            (_, _, runningVersion) = ResolveAgentIdentity();
                        }
                    }
                }
                else if (result.ManifestAbsent)
                {
                    // 404 NO_MANIFEST — not an error, just "nothing published yet" (or "withdrawn").
                    // Log it once, then go quiet; the latch resets when a manifest returns.
                    if (!manifestAbsentLogged)
                    {
                        FileLogger.Info(
                            "ManifestPollLoop: server has no manifest published for this agent yet " +
                            "(404 NO_MANIFEST) - updater idle, checking quietly");
                        manifestAbsentLogged = true;
                    }
                }
                else if (result.Error is not null)
                {
                    // A real fault (signature failure, parse error, transport) — SURFACE IT. This is
                    // the only signal that distinguishes "no manifest yet" from "manifest present but
                    // the verify/trust layer rejected it". Never swallowed.
                    manifestAbsentLogged = false;
                    FileLogger.Warn($"ManifestPollLoop: poll error - {result.Error}");
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                FileLogger.Error($"ManifestPollLoop: unexpected — {ex.Message}");
            }

            // Jitter on EVERY cadence (±5 min).
            var jitterSeconds = rng.Next(-ManifestPollJitterSeconds, ManifestPollJitterSeconds + 1);
            var pollPeriod = TimeSpan.FromSeconds(ManifestPollIntervalSeconds + jitterSeconds);
            FileLogger.Info($"ManifestPollLoop: next poll in {pollPeriod.TotalMinutes:F1} min (interruptible by Force Update)");
            // The TCS snapshot taken at the top of this iteration is awaited here.
            // Any SignalPollWakeup() call since then completes it → instant wake. SignalPollWakeup
            // itself installs a FRESH TCS for the next iteration (Interlocked.Exchange).
            try
            {
                // Task.Delay(pollPeriod, ct) honors the service-stop CT.
                var pollDelay = Task.Delay(pollPeriod, ct);
                // Cancellation completes pollDelay as canceled, so awaiting WhenAny does not
                // throw. The loop then exits through its while condition.
                Task woken = await Task.WhenAny(pollDelay, sig);
                if (ReferenceEquals(woken, sig))
                {
                    FileLogger.Info("ManifestPollLoop: woken by IPC trigger-poll-now");
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Walk the Program Files family for an AlriVio install root (NSIS layout or versioned SFX layout).
    /// Detects via the presence of <c>current</c> junction or <c>versions/</c> dir — both signal
    /// the versioned layout — or falls back to the NSIS layout dir. Returns null if nothing is found.
    /// </summary>
    private static string? ResolveInstallRoot()
    {
        var pf      = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx86   = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string[] roots = { pf, pfx86 };
        foreach (var root in roots)
        {
            // GetFolderPath returns an empty string when a folder does not apply, such as x86 on
            // some systems.
            if (string.IsNullOrEmpty(root)) continue;
            var candidate = Path.Combine(root, "AlriVio");
            // A versioned marker under AlriVio wins over the NSIS directory under the same root.
            // Program Files is checked before the x86 folder.
            if (Directory.Exists(Path.Combine(candidate, "current")) ||
                Directory.Exists(Path.Combine(candidate, "versions")))
                return candidate;
            // NSIS layout under "AlriVio Agent"
            var nsis = Path.Combine(root, "AlriVio Agent");
            if (Directory.Exists(nsis))
                return nsis;
        }
        return null;
    }

    /// <summary>
    /// Resolve agent identity from the canonical sources the rest of the
    /// codebase already uses, so cohort eligibility and the state store see real values.
    ///
    /// Sources:
    /// • agent-id   → data dir 'state/agent-id.txt'
    /// • channel    → data dir 'state/channel.txt' (defaults to 'stable')
    /// • runningVer → install-root 'version.json' (gets re-read after every apply, so we
    ///                don't need to thread an in-memory copy through the orchestrator)
    /// </summary>
    private static (string AgentId, string Channel, string RunningVersion) ResolveAgentIdentity()
    {
        // These defaults are returned when the files are missing or unreadable. No error is
        // raised.
        var agentId = "";
        var channel = "stable";
        var runningVersion = "0.0.0";
        try
        {
            var idPath = Path.Combine(UpdaterConfig.DataDir, "state", "agent-id.txt");
            if (File.Exists(idPath)) agentId = File.ReadAllText(idPath).Trim();
        }
        catch { /* fall back to empty */ }
        try
        {
            var chPath = Path.Combine(UpdaterConfig.DataDir, "state", "channel.txt");
            if (File.Exists(chPath)) channel = File.ReadAllText(chPath).Trim();
        }
        catch { /* default stable */ }
        try
        {
            var installRoot = ResolveInstallRoot();
            if (!string.IsNullOrEmpty(installRoot))
            {
                // version.json can live in any of three locations depending on install
                // layout: root, `current/` (junction), OR `service/`. First one found wins.
                var candidates = new[]
                {
                    Path.Combine(installRoot, "version.json"),
                    Path.Combine(installRoot, "current", "version.json"),
                    Path.Combine(installRoot, "service", "version.json"),
                };
                foreach (var c in candidates)
                {
                    if (!File.Exists(c)) continue;
                    // A parse failure here drops to the outer catch, which skips the registry
                    // fallback.
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(c));
                    if (doc.RootElement.TryGetProperty("version", out var v))
                        runningVersion = v.GetString() ?? "0.0.0";
                    // The first existing file wins even if it has no version property.
                    break;
                }
            }
            // Registry fallback (the NSIS install writes HKLM\Software\AlriVio\Version).
            if (runningVersion == "0.0.0" && OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\AlriVio");
                if (key is not null && key.GetValue("Version") is string regVer
                    && !string.IsNullOrEmpty(regVer))
                    runningVersion = regVer;
            }
        }
        catch { /* keep default */ }
        return (agentId, channel, runningVersion);
    }

    private static string? ResolveManifestUrl()
    {
        // Env-var override, else derive from control-plane-url.txt; neither → no poll.
        var envOverride = Environment.GetEnvironmentVariable("ALRIVIO_UPDATER_MANIFEST_URL");
        // When a non-blank override is set, it is used exclusively and the state file is never
        // read.
        if (!string.IsNullOrWhiteSpace(envOverride))
        {
            if (ManifestUrl.IsValid(envOverride)) return envOverride.Trim();
            // Malformed (can't derive an upgrade URL): do NOT run the poll loop. Returning null
            // here puts ManifestPollLoopAsync into its "no URL configured - idle" branch instead
            // of polling the generic base (/api/agents/<class>), which logs a noisy
            // "manifest endpoint returned 404" every cycle (task 2e API v2).
            FileLogger.Warn(
                $"ResolveManifestUrl: ALRIVIO_UPDATER_MANIFEST_URL is malformed ('{envOverride}') - " +
                "ignoring; poll loop will not run");
            return null;
        }
        try
        {
            var urlPath = Path.Combine(UpdaterConfig.DataDir, "state", ManifestUrl.StateFileName);
            if (!File.Exists(urlPath)) return null;
            var agentUrl = File.ReadAllText(urlPath).Trim();
            if (string.IsNullOrEmpty(agentUrl)) return null;
            var manifestUrl = ManifestUrl.BuildWindowsFromBase(agentUrl);
            if (manifestUrl is null)
            {
                // Genuinely malformed control-plane URL (no /api/agents/<class> segment) - loud warn.
                FileLogger.Warn(
                    $"ResolveManifestUrl: {ManifestUrl.StateFileName} is malformed " +
                    $"('{agentUrl}') - cannot derive manifest URL; poll loop will not run");
            }
            // A null result here means the loop idles. The warning above is logged only for a
            // malformed base URL.
            return manifestUrl;
        }
        catch { return null; }
    }
}
