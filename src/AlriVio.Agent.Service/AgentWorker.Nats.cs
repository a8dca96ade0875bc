using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;
using NATS.Client.Core;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker
{
    /// <summary>
    /// Connects to the NATS server named in the identity with its JWT and seed, starts the
    /// credentials refresh and the 30-s watchdog that rebuilds the connections when they drop.
    /// </summary>
    private async Task StartNatsTransport(CancellationToken ct)
    {
        _natsRootCt = ct;
        var identity = _identity;
        if (identity is null) return;
        _natsServerUrl = string.IsNullOrEmpty(identity.NatsUrl) ? null : identity.NatsUrl;

        if (string.IsNullOrEmpty(identity.NatsJwt) || string.IsNullOrEmpty(identity.NatsSeed))
        {
            _log.Warning("[NATS] Identity has no JWT/seed — NATS transport waits for refreshed credentials");
        }
        else
        {
            await _natsReestablishLock.WaitAsync(ct);
            try
            {
                await EstablishNatsConnectionsAsync(new NatsAuthOpts { Jwt = identity.NatsJwt, Seed = identity.NatsSeed }, ct);
            }
            catch (Exception ex)
            {
                _log.Error($"[NATS] Initial connect failed: {ex.Message}. Watchdog will retry within {NatsHealthCheckIntervalSec}s.");
            }
            finally { _natsReestablishLock.Release(); }
        }

        EnsureNatsCredsRefresh();
        await CommandPollLoopAsync(ct);
    }

    /// <summary>
    /// The refresh reads the current identity on each tick, so one manager serves every enrollment;
    /// it is made again after a reset stopped it.
    /// </summary>
    private void EnsureNatsCredsRefresh()
    {
        if (_natsCredsRefresh is not null) return;
        _natsCredsRefresh = new NatsCredsRefreshManager(() => _identity);
        _natsCredsRefresh.JwtRefreshed += OnJwtRefreshed;
        _natsCredsRefresh.Start();
    }

    /// <summary>
    /// One connection carries the events, the request/reply client, the protobuf heartbeat and the
    /// command subscription; the tenant comes from the JWT's "tid" claim.
    /// </summary>
    private async Task EstablishNatsConnectionsAsync(NatsAuthOpts auth, CancellationToken ct)
    {
        var identity = _identity ?? throw new InvalidOperationException("no agent identity");
        var tenantId = ExtractTenantIdFromJwt(auth.Jwt ?? "");
        var nc = new NatsConnection(NatsOpts.Default with
        {
            Url = _natsServerUrl ?? NatsOpts.Default.Url,
            Name = $"alrivio-agent-{identity.AgentId}",
            AuthOpts = auth,
        });
        try { await nc.ConnectAsync(); }
        catch
        {
            await nc.DisposeAsync();
            throw;
        }
        _natsHeartbeatConn = nc;
        _natsTenantId = tenantId;

        NatsEventPublisher.Initialize(nc, tenantId, identity.AgentId, _log);
        NatsRequestReplyClient.Initialize(nc, tenantId, identity.AgentId, _log);

        _natsHeartbeat = new NatsHeartbeatPublisher(_log, tenantId, identity.AgentId, nc);
        _natsHeartbeat.Start(ct);

        _natsTransport = new NatsCommandTransport(nc, tenantId, identity.AgentId, this, _log);
        await _natsTransport.StartAsync(ct);
        _log.Agent($"[NATS] Connected to {nc.Opts.Url} as tenant={tenantId} agent={identity.AgentId}");
        EnsureNatsCredsRefresh();
    }
}
