/*
 * Keeps the agent's NATS connections and control-plane credentials current, and tears everything
 * down when the service stops. OnJwtRefreshed and StopNatsTransport work on the same three NATS
 * fields (heartbeat, heartbeat connection, transport), and both dispose them in that order and
 * null each one. StopAsync calls StopNatsTransport, which unhooks OnJwtRefreshed before disposing
 * anything, so a late refresh cannot rebuild connections during shutdown.
 * InitializeBootstrapAuthAsync replaces any earlier token and rotation managers, and both new
 * managers read the current credential through a lambda over _bootstrap.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Service.Remote;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker : BackgroundService, IAgentCommandCallbacks
{
    /// <summary>
    /// Re-establishes the agent's NATS connections using the refreshed identity's
    /// JWT + nkey seed.
    /// </summary>
    private async void OnJwtRefreshed(AgentIdentity refreshed)
    {
        // Hands control back to whatever raised JwtRefreshed, so the raiser does not wait on the
        // disposal awaits below.
        await Task.Yield();

        // Serialize concurrent JwtRefreshed events: skip this one if a
        // re-establish is still in progress instead of stacking connections.
        if (!await _natsReestablishLock.WaitAsync(0).ConfigureAwait(false))
        {
            _log.Agent("[NATS] Re-establish already in progress — skipping duplicate JwtRefreshed event");
            return;
        }
        try
        {
            _log.Agent("[NATS] JWT refreshed — tearing down stale connections");
            // Each field is nulled even when its dispose throws, so later code never sees an
            // object that was already disposed.
            try { _natsHeartbeat?.Dispose(); } catch { /* ignore */ }
            _natsHeartbeat = null;
            try { if (_natsHeartbeatConn is not null) await _natsHeartbeatConn.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
            _natsHeartbeatConn = null;
            try { if (_natsTransport is not null) await _natsTransport.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
            _natsTransport = null;

            // Teardown has already happened, so returning here leaves all three NATS fields null.
            if (string.IsNullOrEmpty(refreshed.NatsJwt) || string.IsNullOrEmpty(refreshed.NatsSeed))
            {
                _log.Warning("[NATS] Refreshed identity missing JWT/seed — cannot re-establish");
                return;
            }

            var newAuth = new NATS.Client.Core.NatsAuthOpts
            {
                Jwt = refreshed.NatsJwt,
                Seed = refreshed.NatsSeed,
            };
            // Re-establish with the existing root CT.
            await EstablishNatsConnectionsAsync(newAuth, _natsRootCt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Reset the publisher so its next PublishAsync() re-creates the underlying
            // connection instead of using the one disposed above.
            NatsEventPublisher.Invalidate();
            _log.Error($"[NATS] JwtRefreshed re-establish failed: {ex.Message}. Watchdog will retry within {NatsHealthCheckIntervalSec}s.");
        }
        finally
        {
            // This runs for the missing-credential return too. If a path skipped the release,
            // every later JwtRefreshed event would be ignored as a duplicate.
            _natsReestablishLock.Release();
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        // The steps that are wrapped in try/catch can fail without stopping the steps after them.
        // base.StopAsync runs last.
        _log.Agent("Agent service stopping");

        // A failing event-log flush must not abort the rest of the shutdown.
        try { _guard?.FlushEventLog(); }
        catch (Exception ex) { _log.Error($"Guard event-log flush: {ex.Message}"); }
        // SystemEvents is a Windows-only API, so the unsubscribe is guarded by the platform check
        // as well as the null check.
        if (_powerEventHandler is not null && OperatingSystem.IsWindows())
        {
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= _powerEventHandler; } catch { /* ignore */ }
            _powerEventHandler = null;
        }

        // NATS goes down before the remote sessions and the backup engine are stopped.
        try { await StopNatsTransport().ConfigureAwait(false); }
        catch (Exception ex) { _log.Error($"StopNatsTransport: {ex.Message}"); }

        try { _accessTokenManager?.Stop(); _accessTokenManager?.Dispose(); } catch { /* ignore */ }
        try { _bootstrapRotationManager?.Stop(); _bootstrapRotationManager?.Dispose(); } catch { /* ignore */ }

        // Stop all active remote sessions
        foreach (var (sessionId, manager) in _activeRemoteSessions)
        {
            try
            {
                _log.Agent($"Stopping remote session {sessionId} (agent shutdown)");
                await manager.StopAsync("agent_shutdown").ConfigureAwait(false);
                manager.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to stop remote session {sessionId}: {ex.Message}");
            }
        }
        // The dictionary is cleared only after every entry has been attempted, whether or not it
        // failed.
        _activeRemoteSessions.Clear();

        // Gracefully stop backup engine, then kill whatever is left
        if (_backup.IsRunning)
        {
            _log.Agent("Stopping backup engine (agent shutdown)");
            // The graceful stop gets up to 10 seconds. ForceKill then runs in every case and ends
            // anything the graceful stop left running.
            await _backup.GracefulStopAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            _backup.ForceKill();
        }
        _backup.Dispose();
        _retentionTimer?.Dispose();
        _cmdWs?.Dispose();
        _terminal.Dispose();
        _heartbeat.Dispose();
        _guard?.Dispose();
        // Nulling _guard makes any later null-conditional call on it a no-op, rather than a call
        // on a disposed object.
        _guard = null;
        try
        {
            // Any running install is cancelled before the manager is disposed.
            _patchManager.CancelInstall();
            _patchManager.Dispose();
        }
        catch (Exception ex) { _log.Error($"PatchManager stop: {ex.Message}"); }
        _pipe.Dispose();

        await base.StopAsync(ct);
    }

    private async Task StopNatsTransport()
    {
        // Stop JWT refresh BEFORE disposing the connections — otherwise a
        // refresh could fire mid-disposal and use a half-dead transport.
        // Then dispose in reverse-establishment order.
        if (_natsCredsRefresh is not null)
        {
            try { _natsCredsRefresh.JwtRefreshed -= OnJwtRefreshed; } catch { /* ignore */ }
            try { _natsCredsRefresh.Dispose(); } catch { /* ignore */ }
        }
        // This is outside the if, so the field ends up null even when it was already null.
        _natsCredsRefresh = null;

        try { _natsHeartbeat?.Dispose(); } catch { /* ignore */ }
        _natsHeartbeat = null;
        try
        {
            if (_natsHeartbeatConn is not null)
                await _natsHeartbeatConn.DisposeAsync().ConfigureAwait(false);
        }
        catch { /* ignore */ }
        _natsHeartbeatConn = null;

        try
        {
            if (_natsTransport is not null)
                await _natsTransport.DisposeAsync().ConfigureAwait(false);
        }
        catch { /* ignore */ }
        _natsTransport = null;
    }

    private async Task InitializeBootstrapAuthAsync(string controlPlaneUrl, CancellationToken ct)
    {
        // The method can run more than once. Earlier managers and the cached credential are
        // dropped first, so any early return leaves both managers and _bootstrap null.
        try { _accessTokenManager?.Stop(); _accessTokenManager?.Dispose(); } catch { /* ignore */ }
        try { _bootstrapRotationManager?.Stop(); _bootstrapRotationManager?.Dispose(); } catch { /* ignore */ }
        _accessTokenManager = null;
        _bootstrapRotationManager = null;
        _bootstrap = null;

        try
        {
            // The store is created on the first call and reused after that.
            _bootstrapStore ??= new BootstrapCredentialsStore(Constants.BootstrapPath);
            _bootstrap = await _bootstrapStore.LoadAsync();
        }
        catch (Exception ex)
        {
            _log.Warning($"[Bootstrap] Load failed: {ex.Message} — continuing with legacy auth");
            return;
        }

        // A successful load that returns no credential is treated like a failed load: no managers
        // are started.
        if (_bootstrap is null)
        {
            _log.Agent("[Bootstrap] No bootstrap credential — using legacy access_token auth (re-enroll to upgrade)");
            return;
        }

        _log.Agent($"[Bootstrap] Loaded (expires {_bootstrap.ExpiresAt:o})");
        // The lambda reads _bootstrap each time it is called, so a rotated credential reaches this
        // manager without rebuilding it.
        _accessTokenManager = new AccessTokenManager(controlPlaneUrl, () => _bootstrap, (HttpMessageHandler)null);
        // A refreshed access token replaces the enrollment one for every later control-plane call.
        _accessTokenManager.TokenRefreshed = jwt => { if (_identity is { } id) id.AccessToken = jwt; };
        try
        {
            await _accessTokenManager.EnsureFreshAsync(ct);
            _accessTokenManager.Start();
            _log.Agent("[Bootstrap] AccessTokenManager started");
        }
        catch (Exception ex)
        {
            _log.Warning($"[Bootstrap] AccessTokenManager initial refresh failed: {ex.Message} — will retry on next 30min tick");
            // Start is called on both paths, so a failed first refresh still leaves the periodic
            // refresh running.
            _accessTokenManager.Start();
        }

        _bootstrapRotationManager = new BootstrapRotationManager(
            controlPlaneUrl,
            () => _bootstrap,
            id => _bootstrapStore.AtomicReplaceAsync(id),
            (HttpMessageHandler)null);
        _bootstrapRotationManager.BootstrapRotated += newBootstrap =>
        {
            // Replacing the field is enough: both manager lambdas pick up the new credential on
            // their next read.
            _bootstrap = newBootstrap;
            _log.Agent($"[Bootstrap] Rotated — new expiry {newBootstrap.ExpiresAt:o}");
        };
        _bootstrapRotationManager.Start();
        _log.Agent("[Bootstrap] BootstrapRotationManager started");
    }
}
