using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Server-driven access-token refresh hook for the long-lived agent process.
///
/// This manager periodically calls POST /remote/agents/:id/access-token on
/// the control plane, authenticating with the bootstrap token, caches the
/// returned JWT, and notifies any subscribers that the active signing
/// material has changed so the next dial uses the current token.
///
/// Non-awaitable refresh failures are intentionally swallowed by tick-level
/// catches; consumers can call EnsureFreshAsync before each send to make
/// a fresh JWT load-bearing on the data path.
/// </summary>
public sealed class AccessTokenManager : IDisposable
{
    /// <summary>
    /// How often to attempt a refresh. The 8h pre-expiry window below
    /// means most ticks are no-ops; the cadence just bounds the wait
    /// between "token in the last 8h of life" and "refresh attempted".
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Refresh once the cached token is within this window of expiry.
    /// Refresh happens when jwt.exp &lt; now + RefreshLeadTime, i.e. when
    /// the token has 8h or less remaining. Smaller than the 24h fallback
    /// lifetime so we always have a margin for the refresh round-trip
    /// and any transient network outages.
    /// </summary>
    private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromHours(8);

    private readonly string _controlPlaneUrl;
    private readonly Func<BootstrapIdentity?> _getBootstrap;
    private readonly HttpMessageHandler? _httpHandler;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private bool _disposed;

    /// <summary>Subscribers fire with the new JWT whenever the cached token changes.</summary>
    public Action<string>? TokenRefreshed;

    /// <summary>Current cached access token (null until the first successful refresh).</summary>
    public string? CurrentToken { get; private set; }

    /// <summary>
    /// Current cached token's expires_at, or null until the first successful
    /// refresh. When the response carries no parseable expiry, 24h from the
    /// time of the refresh is assumed.
    /// </summary>
    public DateTimeOffset? CurrentExpiresAt { get; private set; }

    public AccessTokenManager(
        string controlPlaneUrl,
        Func<BootstrapIdentity?> getBootstrap,
        HttpMessageHandler? httpHandler = null)
    {
        // A trailing slash is removed so that appending "/remote/..." does not produce a double
        // slash.
        _controlPlaneUrl = controlPlaneUrl.TrimEnd('/');
        _getBootstrap = getBootstrap;
        _httpHandler = httpHandler;
    }

    /// <summary>
    /// Start the background refresh loop. Idempotent — a second call is a
    /// no-op.
    /// </summary>
    public void Start()
    {
        // Once the loop has started, Start always returns early; after Stop, calling Start again
        // does not restart the loop.
        if (_loopTask != null) return;
        _cts = new CancellationTokenSource();
        _loopTask = Task.Run(() => LoopAsync(_cts.Token));
        // Logging failures are swallowed throughout so that a broken logger never stops the
        // refresh loop.
        try { Logger.Instance.Agent("[AccessToken] Refresh manager started"); } catch { }
    }

    /// <summary>Stop the background loop. Safe to call multiple times.</summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Ensure there's a fresh token before next use. Refreshes synchronously
    /// if the cached one expires within RefreshLeadTime. Multiple concurrent
    /// callers serialize on the refresh lock and re-check freshness after
    /// acquiring it.
    /// </summary>
    public async Task EnsureFreshAsync(CancellationToken ct)
    {
        // This fast path runs without the lock; a token with more than RefreshLeadTime left skips
        // both the lock and the request.
        if (CurrentExpiresAt.HasValue && CurrentExpiresAt.Value - DateTimeOffset.UtcNow > RefreshLeadTime)
        {
            return;
        }

        // Taking the lock is what keeps the background tick and concurrent callers from issuing
        // more than one refresh request at a time.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // Another caller may have refreshed while this one waited for the lock, so freshness
            // is checked again before doing any network work.
            if (CurrentExpiresAt.HasValue && CurrentExpiresAt.Value - DateTimeOffset.UtcNow > RefreshLeadTime)
            {
                return;
            }
            await RefreshAsync(ct);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        // Stop is called first so the loop sees cancellation before its token source is disposed.
        _cts?.Dispose();
        _refreshLock.Dispose();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await EnsureFreshAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (AccessTokenRefreshException aex)
            {
                try
                {
                    Logger.Instance.Error($"[AccessToken] Refresh failed (HTTP {(int?)aex.StatusCode}): {aex.Message}");
                }
                catch { }
            }
            catch (Exception ex)
            {
                try { Logger.Instance.Error($"[AccessToken] Tick error: {ex.Message}"); } catch { }
            }

            try
            {
                // The delay follows every attempt, success or failure, so a failing server is
                // retried at most once per TickInterval.
                await Task.Delay(TickInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        try { Logger.Instance.Agent("[AccessToken] Refresh manager stopped"); } catch { }
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        var bootstrap = _getBootstrap();
        if (bootstrap is null)
        {
            throw new AccessTokenRefreshException("No bootstrap identity available", null);
        }

        var url = $"{_controlPlaneUrl}/remote/agents/{bootstrap.AgentId}/access-token";

        // A caller-supplied handler is kept alive with disposeHandler: false, because this client
        // is disposed after every refresh while the handler is reused.
        using var http = _httpHandler is not null
            ? new HttpClient(_httpHandler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(15) }
            : new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The bootstrap token, not the cached access token, authenticates this call, so refresh
        // still works after the access token has expired.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bootstrap.BootstrapToken);

        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            string body;
            // The error body is read on a best-effort basis; if it cannot be read, the status code
            // is still reported.
            try { body = await res.Content.ReadAsStringAsync(ct); } catch { body = ""; }
            throw new AccessTokenRefreshException(
                $"Access token refresh failed with HTTP {(int)res.StatusCode}: {body}",
                res.StatusCode);
        }

        var json = await res.Content.ReadAsStringAsync(ct);
        var parsed = JsonSerializer.Deserialize<AccessTokenResponse>(json);
        if (parsed is null || string.IsNullOrEmpty(parsed.Jwt))
        {
            throw new AccessTokenRefreshException("Access token refresh returned empty jwt", null);
        }

        DateTimeOffset expiresAt = default;
        if (!string.IsNullOrEmpty(parsed.ExpiresAt))
            DateTimeOffset.TryParse(parsed.ExpiresAt, out expiresAt);

        // The token and expiry are stored before subscribers are notified, so a handler reading
        // CurrentToken sees the new value.
        CurrentToken = parsed.Jwt;
        // A missing or unparseable expiresAt leaves expiresAt at default, so 24h from now is
        // assumed; with an 8h lead, that token is next refreshed after about 16h.
        CurrentExpiresAt = expiresAt == default
            ? DateTimeOffset.UtcNow.AddHours(24)
            : expiresAt;

        try { Logger.Instance.Agent($"[AccessToken] Refreshed — expires_at={parsed.ExpiresAt}"); }
        catch { }

        // A throwing subscriber is logged and swallowed so it cannot make a successful refresh
        // look like a failure to the caller.
        try { TokenRefreshed?.Invoke(parsed.Jwt); }
        catch (Exception convExc)
        {
            try { Logger.Instance.Error($"[AccessToken] TokenRefreshed handler error: {convExc.Message}"); }
            catch { }
        }
    }

    private sealed class AccessTokenResponse
    {
        [JsonPropertyName("jwt")]
        public string Jwt { get; set; } = "";

        [JsonPropertyName("expiresAt")]
        public string ExpiresAt { get; set; } = "";
    }
}
