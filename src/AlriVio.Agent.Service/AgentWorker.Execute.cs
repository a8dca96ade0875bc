/*
 * Runs the agent service's startup and keeps its connections alive. ExecuteAsync prepares and
 * locks the data directories, runs config migrations, starts the pipe server and the power-event
 * subscription, and launches fire-and-forget tasks for tray cleanup, tray launch, a tray watchdog,
 * VSS reaping, liveness and retention. It then branches on the stored identity: an enrolled agent
 * starts its managers and the monitoring loop, and an unenrolled one tries a pending enrollment
 * code and waits. CommandPollLoopAsync periodically rebuilds the NATS heartbeat and command
 * connections under a semaphore. Two static helpers read a tenant ID from a JWT and ask WMI
 * whether the machine is domain-joined, falling back to "" or false on any failure.
 */
using System.Text;
using Google.Protobuf;
using AlriVio.Agent.Common;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Common.Migrations;
using AlriVio.Agent.Core;
using AlriVio.Agent.Core.Models;
using Microsoft.Win32;
using NATS.Client.Core;
using Timer = System.Threading.Timer;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.Agent($"AlriVio Agent Service v{_agentVersion} starting");
        ClearSafebootIfActive();
        SyncRegistryVersion();
        _autoUpdate.CleanupOldUpdates();
        _autoUpdate.ReconcilePendingUpdate();

        Directory.CreateDirectory(Constants.DataDir);
        Directory.CreateDirectory(Constants.StateDir);
        Directory.CreateDirectory(Constants.LogDir);
        // StateDir is locked down before the migration runner touches it; LogDir is locked only
        // after migrations finish.
        SecurityHelper.LockDirectoryToSystemAndAdmins(Constants.StateDir);

        // A migration failure is only logged, so startup goes on with the config left at whatever
        // schema version it already had.
        try
        {
            var runner = new ConfigMigrationRunner(Constants.StateDir, ConfigMigrationRegistry.Migrations, _log.Agent, _log.Error);
            var schemaVersion = runner.Run();
            _log.Agent($"[ConfigMigration] schema at v{schemaVersion} ({ConfigMigrationRegistry.Migrations.Count} registered)");
        }
        catch (Exception ex)
        {
            _log.Error($"[ConfigMigration] runner failed (continuing startup): {ex.Message}");
        }

        SecurityHelper.LockDirectoryToSystemAndAdmins(Constants.LogDir);

        // Handlers are attached before Start, so no early message or client connection arrives
        // without a handler.
        _pipe.OnMessage += HandlePipeMessage;
        _pipe.OnClientConnected += HandleClientConnected;
        _pipe.Start();

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Keeping the delegate in a field lets this same instance be removed from the
                // static SystemEvents event later.
                _powerEventHandler = OnPowerModeChanged;
                SystemEvents.PowerModeChanged += _powerEventHandler;
                _log.Agent("[Power] Subscribed to SystemEvents.PowerModeChanged");
            }
            catch (Exception ex)
            {
                _log.Error($"[Power] Failed to subscribe to PowerModeChanged: {ex.Message}");
            }
        }

        // The hint goes out about 4 s after startup, and stale trays are killed 2 s after that,
        // about 6 s in total.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(4000);
                BroadcastTrayShutdownHint();
                await Task.Delay(2000);
                KillStaleTrayProcesses();
            }
            catch (Exception ex)
            {
                _log.Error($"[StaleTray] cleanup task failed: {ex.Message}");
            }
        });

        _ = Task.Run(() => UserSessionLauncher.LaunchTrayInUserSession());

        // Every 60 s this checks for an AlriVio.Agent process with SessionId above 0, meaning one
        // outside session 0. A process whose session can't be read counts as absent. Cancellation
        // during the delay ends the loop.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(60), ct); }
                catch (OperationCanceledException) { break; }

                try
                {
                    var trays = System.Diagnostics.Process.GetProcessesByName("AlriVio.Agent");
                    var trayInUserSession = trays.Any(p =>
                    {
                        try { return p.SessionId > 0; }
                        catch { return false; }
                    });
                    if (!trayInUserSession)
                    {
                        _log.Agent("[TrayWatchdog] No tray in user session — respawning");
                        UserSessionLauncher.LaunchTrayInUserSession();
                    }
                }
                catch (Exception ex)
                {
                    _log.Agent($"[TrayWatchdog] {ex.Message}");
                }
            }
        });

        // A null identity means the agent is not enrolled, and that decides the branch below.
        _identity = CredentialStore.Load();

        _ = Task.Run(async () =>
        {
            try
            {
                await VssReaper.ReapOrphansAsync(ct);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"[VssReaper] Boot reap failed: {ex.Message}");
            }
        });

        _ = Task.Run(() => LivenessWatchdog.RunAsync(ct));

        // Retention runs once now and then every 24 h from the timer. The timer callback discards
        // the task, so failures inside it go unobserved.
        _ = Task.Run(async () => await RunRetentionCycleAsync());

        _retentionTimer = new Timer(_ => _ = RunRetentionCycleAsync(), null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));

        if (_identity != null)
        {
            _log.Agent($"Agent ID: {_identity.AgentId}");
            _log.Agent($"Control Plane: {CredentialStore.GetControlPlaneUrl()}");
            await TryStartBootstrapManagersAsync(CredentialStore.GetControlPlaneUrl(), ct);
            _ = FetchBrandingAsync();
            _ = ForceUpdateHandler.SendHealthSignalAsync(TimeSpan.FromSeconds(30), ct); // updater probation after an update
            await RunMonitoringLoop(ct);
        }
        else
        {
            // Consuming a pending code may set _identity, so it is checked again right after.
            await TryConsumePendingEnrollmentCodeAsync();
            if (_identity == null)
                _log.Agent("Not enrolled — waiting for enrollment from tray app");
            // The status is broadcast before enrollment so the tray can show the unenrolled state.
            // The branding fetch returns early when there is no identity yet.
            BroadcastStatus();
            _ = FetchBrandingAsync();
            await WaitForEnrollment(ct);
        }
    }

    /// <summary>
    /// Each tick waits NatsHealthCheckIntervalSec seconds and then judges health from local
    /// snapshots of the connection fields, so one tick sees consistent values.
    /// </summary>
    private async Task CommandPollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(NatsHealthCheckIntervalSec), ct); }
            catch (OperationCanceledException) { break; }

            try
            {
                var transport = _natsTransport;
                var natsConn = _natsHeartbeatConn;
                var natsState = natsConn?.ConnectionState;
                var commandConnected = transport?.IsConnected ?? false;
                var heartbeatDead = natsConn == null || natsState != NatsConnectionState.Open;
                var commandDead = transport == null || !commandConnected;

                // Both connections are rebuilt together when either is dead, and only for an
                // enrolled agent.
                if (_identity != null && (heartbeatDead || commandDead))
                {
                    _log.Warning($"[NATS] Watchdog: heartbeatState={natsState?.ToString() ?? "null"} commandConnected={commandConnected} — forcing re-establish");
                    NatsEventPublisher.Invalidate();

                    // A zero timeout tries the lock without waiting. If another re-establish holds
                    // it, this tick is skipped.
                    if (!await _natsReestablishLock.WaitAsync(0, ct)) continue;
                    try
                    {
                        // Disposal errors are swallowed and each field is nulled. If the rebuild
                        // then fails, the next tick sees null connections as dead and tries again.
                        try { _natsHeartbeat?.Dispose(); } catch { }
                        _natsHeartbeat = null;
                        try { if (_natsHeartbeatConn != null) await _natsHeartbeatConn.DisposeAsync(); } catch { }
                        _natsHeartbeatConn = null;
                        try { if (_natsTransport != null) await _natsTransport.DisposeAsync(); } catch { }
                        _natsTransport = null;

                        // With no JWT or seed nothing is rebuilt, so the fields stay null and this
                        // warning repeats every tick.
                        if (!string.IsNullOrEmpty(_identity.NatsJwt) && !string.IsNullOrEmpty(_identity.NatsSeed))
                        {
                            var auth = new NatsAuthOpts { Jwt = _identity.NatsJwt, Seed = _identity.NatsSeed };
                            await EstablishNatsConnectionsAsync(auth, ct);
                            _log.Agent("[NATS] Watchdog re-establish OK");
                        }
                        else
                        {
                            _log.Warning("[NATS] Watchdog: identity missing JWT/seed — cannot re-establish");
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[NATS] Watchdog re-establish failed: {ex.Message}");
                    }
                    finally { _natsReestablishLock.Release(); }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.Error($"[NATS] Watchdog tick error: {ex.Message}");
            }
        }
    }

    /// <summary>Extract the tenant ID from the "tid" (or "tenantId") claim of a JWT.</summary>
    private static string ExtractTenantIdFromJwt(string jwt)
    {
        try
        {
            // A JWT must have three dot-separated parts; the payload is the middle one,
            // base64url-encoded.
            var parts = jwt.Split('.');
            if (parts.Length != 3) return "";
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Rounds the length up to a multiple of 4. For example, length 10 gives (13/4)*4 = 12,
            // adding two '=', while length 12 stays 12.
            payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
            var bytes = Convert.FromBase64String(payload);
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // "tid" wins over "tenantId". A claim that is not a JSON string makes GetString throw,
            // which the catch turns into "".
            if (doc.RootElement.TryGetProperty("tid", out var tid)) return tid.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("tenantId", out var t)) return t.GetString() ?? "";
            return "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Reads PartOfDomain from WMI's Win32_ComputerSystem.
    /// </summary>
    private static bool IsComputerDomainJoined()
    {
        var domainJoined = false;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
            // Only the first returned row is read. A non-bool value, no rows, or any exception
            // leaves the result false.
            foreach (System.Management.ManagementObject item in searcher.Get())
            {
                var value = item["PartOfDomain"];
                if (value is bool partOfDomain)
                {
                    domainJoined = partOfDomain;
                }

                break;
            }
        }
        catch
        {
        }

        return domainJoined;
    }
}
