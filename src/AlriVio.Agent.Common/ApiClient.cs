using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Common;

/// <summary>
/// The agent's HTTP client to the control plane. Every path is under the stored control-plane URL
/// (<see cref="CredentialStore.GetControlPlaneUrl"/>, which ends in <c>/api/v2</c>), read again on
/// each call so a URL saved at enrollment takes effect at once. Agent calls carry the access token
/// as a Bearer header; the enrollment calls carry none. No method throws: a failed call is logged
/// and answers null or false.
/// </summary>
public class ApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(Constants.HttpTimeoutSec) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    private readonly Logger _log = Logger.Instance;

    /// <summary>
    /// POST remote/enrollments/consume-code against <paramref name="customServerUrl"/> when given.
    /// A refusal that carries a status (e.g. INVALID_CODE with a message) is returned as it is.
    /// </summary>
    public async Task<EnrollmentResponse?> ConsumeEnrollmentCode(EnrollmentRequest request, string? customServerUrl = null)
    {
        var baseUrl = BaseUrl(customServerUrl);
        if (baseUrl is null) return null;
        using var resp = await SendAsync(HttpMethod.Post, $"{baseUrl}/remote/enrollments/consume-code", null, request);
        var answer = await ReadAsync<EnrollmentResponse>(resp, acceptErrorStatus: true);
        return string.IsNullOrEmpty(answer?.Status) ? null : answer;
    }

    /// <summary>GET remote/enrollments/code/{id}/status: PENDING_REVIEW, APPROVED (with credentials), REJECTED or EXPIRED.</summary>
    public async Task<EnrollmentStatusResponse?> PollEnrollmentStatus(string enrollmentId, string? customServerUrl = null)
    {
        var baseUrl = BaseUrl(customServerUrl);
        if (baseUrl is null) return null;
        using var resp = await SendAsync(HttpMethod.Get, $"{baseUrl}/remote/enrollments/code/{Uri.EscapeDataString(enrollmentId)}/status", null, null);
        return await ReadAsync<EnrollmentStatusResponse>(resp);
    }

    /// <summary>POST remote/agents/{id}/patches/scan with the scan report.</summary>
    public Task<bool> ReportPatchScan(string agentId, string accessToken, object report)
        => PostAsync(AgentUrl(agentId, "patches/scan"), accessToken, report);

    /// <summary>POST remote/agents/{id}/patches/install-result with one KB's install outcome.</summary>
    public Task<bool> ReportPatchInstallResult(string agentId, string accessToken, object result)
        => PostAsync(AgentUrl(agentId, "patches/install-result"), accessToken, result);

    /// <summary>The install outcome under the name the service's own install loop uses.</summary>
    public Task<bool> ReportPatchInstall(string agentId, string accessToken, object result)
        => ReportPatchInstallResult(agentId, accessToken, result);

    /// <summary>POST remote/agents/{id}/guard/forensic with the guard's forensic report.</summary>
    public Task<bool> ReportGuardForensic(string agentId, string accessToken, object report)
        => PostAsync(AgentUrl(agentId, "guard/forensic"), accessToken, report);

    /// <summary>POST remote/agents/{id}/sessions/{sessionId}/consent with {"decision": "ALLOWED"|"DENIED"}.</summary>
    public Task<bool> SendConsent(string agentId, string accessToken, string sessionId, string decision)
        => PostAsync(AgentUrl(agentId, $"sessions/{Uri.EscapeDataString(sessionId)}/consent"), accessToken, new { decision });

    /// <summary>
    /// POST remote/agents/{id}/support-requests with {message, impact, urgency}. Answers the
    /// server's JSON (requestId, ticketId), or null on failure.
    /// </summary>
    public async Task<JsonElement?> RequestRemoteSupport(string agentId, string accessToken, string message, string impact, string urgency)
    {
        using var resp = await SendAsync(HttpMethod.Post, AgentUrl(agentId, "support-requests"), accessToken, new { message, impact, urgency });
        return await ReadAsync<JsonElement?>(resp);
    }

    /// <summary>POST remote/support-requests/{requestId}/cancel.</summary>
    public Task<bool> CancelSupportRequest(string requestId, string accessToken)
        => PostAsync($"{BaseUrl(null)}/remote/support-requests/{Uri.EscapeDataString(requestId)}/cancel", accessToken, new { });

    /// <summary>GET remote/agents/{id}/support-state: {"tickets": [...], "totalActive": n}.</summary>
    public async Task<SupportTicketsSnapshotPayload?> GetSupportState(string agentId, string accessToken)
    {
        using var resp = await SendAsync(HttpMethod.Get, AgentUrl(agentId, "support-state"), accessToken, null);
        return await ReadAsync<SupportTicketsSnapshotPayload>(resp);
    }

    /// <summary>GET remote/agents/{id}/scripts/pending: {"scripts": [...]}, the scripts queued for this agent.</summary>
    public async Task<JsonElement?> GetPendingScripts(string agentId, string accessToken)
    {
        using var resp = await SendAsync(HttpMethod.Get, AgentUrl(agentId, "scripts/pending"), accessToken, null);
        return await ReadAsync<JsonElement?>(resp);
    }

    /// <summary>POST remote/agents/{id}/scripts/{executionId}/result with the outcome of one run.</summary>
    public Task<bool> ReportScriptResult(string agentId, string accessToken, string executionId, object result)
        => PostAsync(AgentUrl(agentId, $"scripts/{Uri.EscapeDataString(executionId)}/result"), accessToken, result);

    /// <summary>
    /// The custom URL normalized when one is given (null if it is malformed), else the stored
    /// control-plane URL.
    /// </summary>
    private string? BaseUrl(string? customServerUrl)
    {
        if (string.IsNullOrWhiteSpace(customServerUrl)) return CredentialStore.GetControlPlaneUrl().TrimEnd('/');
        if (ControlPlaneUrl.TryNormalize(customServerUrl, out var normalized)) return normalized;
        _log.Error($"[Api] Malformed server URL '{customServerUrl}'");
        return null;
    }

    private string AgentUrl(string agentId, string path)
        => $"{BaseUrl(null)}/remote/agents/{Uri.EscapeDataString(agentId)}/{path}";

    private async Task<bool> PostAsync(string url, string accessToken, object body)
    {
        using var resp = await SendAsync(HttpMethod.Post, url, accessToken, body);
        if (resp is { IsSuccessStatusCode: false })
            _log.Error($"[Api] POST {url} -> {(int)resp.StatusCode}");
        return resp?.IsSuccessStatusCode == true;
    }

    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string url, string? accessToken, object? body)
    {
        try
        {
            using var req = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(accessToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (body is not null)
                req.Content = JsonContent.Create(body, body.GetType(), options: Json);
            return await Http.SendAsync(req);
        }
        catch (Exception ex)
        {
            _log.Error($"[Api] {method} {url} failed: {ex.Message}");
            return null;
        }
    }

    private async Task<T?> ReadAsync<T>(HttpResponseMessage? resp, bool acceptErrorStatus = false)
    {
        if (resp is null) return default;
        if (!resp.IsSuccessStatusCode && !acceptErrorStatus)
        {
            _log.Error($"[Api] {resp.RequestMessage?.Method} {resp.RequestMessage?.RequestUri} -> {(int)resp.StatusCode}");
            return default;
        }
        try { return await resp.Content.ReadFromJsonAsync<T>(Json); }
        catch (Exception ex)
        {
            _log.Error($"[Api] unreadable answer from {resp.RequestMessage?.RequestUri}: {ex.Message}");
            return default;
        }
    }
}
