using System.Net.Http.Headers;
using System.Net.Http.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Service;

/// <summary>
/// Renews the agent's NATS credentials before they expire, or at once when the identity has none:
/// <c>POST {controlPlane}/remote/agents/{agentId}/nats-credentials</c> with the access token
/// answers <c>{natsUrl, natsJwt, natsSeed, natsExpiresAt}</c>. The identity is saved with the new
/// values and <see cref="JwtRefreshed"/> hands it to the worker, which reconnects with it.
/// </summary>
public sealed class NatsCredsRefreshManager : IDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(5);

    /// <summary>Credentials are renewed once they have this long or less to live.</summary>
    private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(30);

    private readonly Func<AgentIdentity?> _getIdentity;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public event Action<AgentIdentity>? JwtRefreshed;

    public NatsCredsRefreshManager(Func<AgentIdentity?> getIdentity, HttpMessageHandler? httpHandler = null)
    {
        _getIdentity = getIdentity;
        _http = httpHandler is null ? new HttpClient() : new HttpClient(httpHandler);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public void Start()
    {
        if (_loop is not null) return;
        _loop = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    if (_getIdentity() is { } identity && IsDue(identity))
                        await RefreshAsync(_cts.Token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Logger.Instance.Error($"[NATS-Creds] refresh failed: {ex.Message}"); }
                try { await Task.Delay(TickInterval, _cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    private static bool IsDue(AgentIdentity identity) =>
        string.IsNullOrEmpty(identity.NatsJwt) || string.IsNullOrEmpty(identity.NatsSeed)
        || (DateTimeOffset.TryParse(identity.NatsExpiresAt, out var expiresAt) && expiresAt - DateTimeOffset.UtcNow < RefreshLeadTime);

    /// <summary>One renewal; false when the server refuses or answers without a JWT and seed.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var identity = _getIdentity();
        if (identity is null) return false;
        var url = $"{CredentialStore.GetControlPlaneUrl().TrimEnd('/')}/remote/agents/{Uri.EscapeDataString(identity.AgentId)}/nats-credentials";
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(new { }) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", identity.AccessToken);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            Logger.Instance.Error($"[NATS-Creds] POST {url} -> {(int)resp.StatusCode}");
            return false;
        }
        var creds = await resp.Content.ReadFromJsonAsync<NatsCredentials>(ct);
        if (string.IsNullOrEmpty(creds?.NatsJwt) || string.IsNullOrEmpty(creds.NatsSeed)) return false;

        identity.NatsJwt = creds.NatsJwt;
        identity.NatsSeed = creds.NatsSeed;
        identity.NatsExpiresAt = creds.NatsExpiresAt ?? "";
        if (!string.IsNullOrEmpty(creds.NatsUrl)) identity.NatsUrl = creds.NatsUrl;
        CredentialStore.Save(identity);
        Logger.Instance.Agent($"[NATS-Creds] Credentials renewed (expires {identity.NatsExpiresAt})");
        JwtRefreshed?.Invoke(identity);
        return true;
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        _http.Dispose();
    }

    private sealed record NatsCredentials(string? NatsUrl, string? NatsJwt, string? NatsSeed, string? NatsExpiresAt);
}
