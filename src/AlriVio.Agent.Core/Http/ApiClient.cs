/*
 * Wraps one HttpClient for the agent's enrollment and heartbeat calls, and every request follows
 * the same path: a relative path is joined to the base URL, a bearer token is attached if needed,
 * the body is sent as camelCase JSON with null properties left out, a failed status is logged and
 * thrown, and the reply is read back as JSON. SetBearer must be called before SendHeartbeatAsync,
 * or AttachAuth throws before anything is sent. The two enrollment calls skip authentication.
 * PostJsonAsync and GetAsync hand back an open response, and each public method owns that response
 * and disposes it once the JSON has been read.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Http;

/// <summary>
/// HTTPS client for the AlriVio core API's enrollment + heartbeat surface.
/// Paths are resolved relative to the configured base URL. Requests that need
/// authentication carry the bearer token set through <see cref="SetBearer"/>.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private const string UserAgent = "AlriVio-Agent";

    private readonly HttpClient _http;
    private readonly IPlatformLogger _logger;
    private readonly string _agentVersion;
    /// <summary>
    /// SetBearer and AttachAuth both take _authLock whenever they touch this field, so a token swap
    /// on another thread is seen either fully or not at all.
    /// </summary>
    private string? _bearer;
    /// <summary>
    /// NormaliseBase ensures this always ends in "/", so BuildUri can join it to a path by plain
    /// concatenation.
    /// </summary>
    private string _baseUrl;
    private readonly object _authLock = new();

    public ApiClient(string baseUrl, string agentVersion, IPlatformLogger logger, HttpClient? httpClient = null)
    {
        _baseUrl = NormaliseBase(baseUrl);
        _agentVersion = agentVersion;
        _logger = logger;
        // This 30 s timeout applies only to a client created here; an injected client keeps its
        // own timeout.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Any User-Agent already set on an injected client is replaced, so every request is sent
        // as "AlriVio-Agent/<agentVersion>".
        _http.DefaultRequestHeaders.UserAgent.Clear();
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(UserAgent, agentVersion));
    }

    public string BaseUrl => _baseUrl;

    public void UpdateBaseUrl(string baseUrl) => _baseUrl = NormaliseBase(baseUrl);

    public void SetBearer(string? bearer)
    {
        lock (_authLock) _bearer = bearer;
    }

    /// <summary>
    /// POST remote/enrollments/consume-code. Sends the enrollment request
    /// without bearer auth and returns the server's enrollment response.
    /// </summary>
    public async Task<EnrollmentResponse> ConsumeEnrollmentCodeAsync(EnrollmentRequest request, CancellationToken ct)
    {
        using var response = await PostJsonAsync("/remote/enrollments/consume-code", request, requireAuth: false, ct)
            .ConfigureAwait(false);
        return await ReadJsonAsync<EnrollmentResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET remote/enrollments/code/{enrollmentId}/status. Reads the current
    /// status of a pending enrollment without bearer auth.
    /// </summary>
    public async Task<EnrollmentStatusResponse> PollEnrollmentStatusAsync(string enrollmentId, CancellationToken ct)
    {
        // Escaping keeps the id in a single path segment, so "a/b" is sent as "a%2Fb".
        using var response = await GetAsync(
                $"/remote/enrollments/code/{Uri.EscapeDataString(enrollmentId)}/status",
                requireAuth: false,
                ct)
            .ConfigureAwait(false);
        return await ReadJsonAsync<EnrollmentStatusResponse>(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST remote/agents/{agentId}/heartbeat with Bearer auth. The response
    /// can carry policy overrides and pending command rows.
    /// </summary>
    public async Task<HeartbeatResponse> SendHeartbeatAsync(HeartbeatEnvelope envelope, CancellationToken ct)
    {
        // The agent id is escaped the same way, and the bearer token is required here.
        using var response = await PostJsonAsync(
                $"/remote/agents/{Uri.EscapeDataString(envelope.AgentId)}/heartbeat",
                envelope,
                requireAuth: true,
                ct)
            .ConfigureAwait(false);
        return await ReadJsonAsync<HeartbeatResponse>(response, ct).ConfigureAwait(false);
    }

    // ---------- internal pipeline ----------

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private async Task<HttpResponseMessage> PostJsonAsync<T>(string path, T body, bool requireAuth, CancellationToken ct)
    {
        // Only the request is disposed when this method returns; the response is returned
        // undisposed for the caller to read.
        using var req = new HttpRequestMessage(HttpMethod.Post, BuildUri(path))
        {
            Content = JsonContent.Create(body, options: Json),
        };

        AttachAuth(req, requireAuth);

        // With ResponseHeadersRead the call returns as soon as the headers arrive, so the body is
        // still unread and the response must stay alive until ReadJsonAsync or EnsureSuccessAsync
        // consumes it.
        var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        try
        {
            await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        }
        catch
        {
            // The caller never receives the response on failure, so it is disposed here before the
            // exception is rethrown.
            response.Dispose();
            throw;
        }
        return response;
    }

    private async Task<HttpResponseMessage> GetAsync(string path, bool requireAuth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUri(path));
        AttachAuth(req, requireAuth);

        var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        try
        {
            await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        }
        catch
        {
            response.Dispose();
            throw;
        }
        return response;
    }

    private void AttachAuth(HttpRequestMessage req, bool requireAuth)
    {
        if (!requireAuth) return;
        string? token;
        lock (_authLock) token = _bearer;
        // A null or empty token fails here, before any network traffic.
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("No bearer token available — agent is not enrolled.");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private Uri BuildUri(string path)
    {
        // With base "…/api/" and path "/remote/agents/7/heartbeat", stripping the leading slash
        // gives "…/api/remote/agents/7/heartbeat" rather than "…/api//remote/…".
        if (path.StartsWith("/", StringComparison.Ordinal)) path = path[1..];
        return new Uri(_baseUrl + path);
    }

    private static string NormaliseBase(string baseUrl)
    {
        // UpdateBaseUrl goes through this check too, so a blank value throws and the old base URL
        // stays in place.
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("Base URL is required.", nameof(baseUrl));
        if (!baseUrl.EndsWith("/", StringComparison.Ordinal)) baseUrl += "/";
        return baseUrl;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var body = string.Empty;
        // A failed body read only loses detail in the log; the status code still produces the
        // exception below.
        try { body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { /* ignore body read errors, we already have the status code */ }
        _logger.Warning(
            "api",
            $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} from {response.RequestMessage?.RequestUri} body={Trim(body, 512)}");
        // For a non-success status this throws HttpRequestException, which propagates out of the
        // public method.
        response.EnsureSuccessStatusCode();
    }

    private async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        var payload = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
        // A body of the literal JSON null deserialises to null, and it is reported here as
        // InvalidOperationException.
        if (payload is null) throw new InvalidOperationException("API returned null JSON body.");
        return payload;
    }

    private static string Trim(string s, int max)
    {
        // A 600-character body is logged as its first 512 characters followed by "…".
        return s.Length <= max ? s : s[..max] + "…";
    }

    public void Dispose() => _http.Dispose();
}
