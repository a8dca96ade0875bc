/*
 * Calls the control plane's REST endpoints for the enrolled agent with its bearer token and sends
 * the results to tray windows over the IPC pipe. Each method builds the base URL with a single
 * /api/v2 suffix and uses its own short-lived HttpClient. Branding is cached in _lastBranding with
 * _brandingFetchedAt as the throttle clock, and nothing is broadcast when a fetch fails. The
 * portal-token and consent-history requests broadcast exactly one reply on every path, with Error
 * set to NO_IDENTITY, an HTTP code or INTERNAL when they fail.
 */
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker
{
    /// <summary>
    /// On a missing token, an HTTP error or an exception, neither the cache nor the timestamp
    /// changes, so the throttle does not apply and the next call fetches again.
    /// </summary>
    private async Task FetchBrandingAsync()
    {
        _log.Debug($"[diag/Branding] entry identity={_identity is not null} hasToken={!string.IsNullOrEmpty(_identity?.AccessToken)} lastCached={_lastBranding is not null}");
        if (_identity is null || string.IsNullOrEmpty(_identity.AccessToken))
        {
            _log.Debug("[diag/Branding] early return — no identity/token");
            return;
        }

        // Throttle to once per 5 min, but ALWAYS resend the cached payload to
        // late-connecting tray windows (the enrollment broadcast races the UI).
        if (DateTime.UtcNow - _brandingFetchedAt < TimeSpan.FromMinutes(5) && _lastBranding is not null)
        {
            // Both conditions are needed: a call 3 minutes after a successful fetch re-sends the
            // cached payload, while a call 6 minutes after it, or any call before the first
            // success, goes to the network.
            _log.Debug("[diag/Branding] throttled — re-broadcasting cached payload to refresh tray");
            _pipe.Broadcast(IpcMessage.Create("BRANDING_UPDATE", _lastBranding));
            return;
        }

        try
        {
            // A base ending in a slash is trimmed first, so host/ becomes host/api/v2, and a base
            // already ending in /api/v2/ is kept as host/api/v2 rather than getting a second
            // suffix.
            var baseUrl = CredentialStore.GetControlPlaneUrl().TrimEnd('/');
            if (!baseUrl.EndsWith("/api/v2")) baseUrl = baseUrl.TrimEnd('/') + "/api/v2";

            // A timeout after 8 seconds surfaces as an exception that the catch below logs.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _identity.AccessToken);
            var url = $"{baseUrl}/remote/agents/{_identity.AgentId}/branding";
            _log.Debug($"[diag/Branding] GET {url}");
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) {
                var errBody = await resp.Content.ReadAsStringAsync();
                // The slice takes at most 200 characters, and Math.Min keeps a shorter body from
                // throwing a range exception.
                _log.Debug($"[diag/Branding] HTTP {(int)resp.StatusCode} body={errBody[..Math.Min(200, errBody.Length)]}");
                return;
            }

            var body = await resp.Content.ReadAsStringAsync();
            _log.Debug($"[diag/Branding] HTTP 200 body={body[..Math.Min(300, body.Length)]}");
            using var root = System.Text.Json.JsonDocument.Parse(body);
            // Returns null for a missing property or one that is not a JSON string, so a number or
            // a null in the response becomes null instead of throwing.
            string? Get(string k) => root.RootElement.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
            var payload = new BrandingUpdatePayload
            {
                DisplayName = Get("displayName"),
                Phone = Get("phone"),
                Email = Get("email"),
                Hours = Get("hours"),
                LogoUrl = Get("logoUrl"),
                PortalUserEmail = Get("portalUserEmail")
            };
            // The cache and timestamp are set only after the body has parsed, and before the
            // broadcast, so the throttle path re-sends this same payload.
            _lastBranding = payload;
            _brandingFetchedAt = DateTime.UtcNow;
            _pipe.Broadcast(IpcMessage.Create("BRANDING_UPDATE", payload));
            _log.Debug($"[diag/Branding] broadcast — name='{payload.DisplayName}' phone={(string.IsNullOrEmpty(payload.Phone) ? "EMPTY" : "set")} email={(string.IsNullOrEmpty(payload.Email) ? "EMPTY" : "set")} portalUser={(string.IsNullOrEmpty(payload.PortalUserEmail) ? "EMPTY" : "set")}");
        }
        catch (Exception ex) { _log.Error("[Branding] fetch failed: " + ex.Message); }
    }

    /// <summary>
    /// Request a portal token from the cloud and broadcast the result to the tray.
    /// </summary>
    private async Task RequestPortalTokenAsync()
    {
        // The result is created outside the try so the catch can set Error on it and the final
        // broadcast still runs.
        var result = new PortalTokenResultPayload();
        try
        {
            if (_identity is null || string.IsNullOrEmpty(_identity.AccessToken))
            {
                result.Error = "NO_IDENTITY";
                _pipe.Broadcast(IpcMessage.Create("PORTAL_TOKEN_RESULT", result));
                return;
            }

            var baseUrl = CredentialStore.GetControlPlaneUrl().TrimEnd('/');
            if (!baseUrl.EndsWith("/api/v2")) baseUrl = baseUrl.TrimEnd('/') + "/api/v2";

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _identity.AccessToken);

            var url = $"{baseUrl}/remote/agents/{_identity.AgentId}/portal-token";
            var resp = await http.PostAsync(url, new System.Net.Http.StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                // The default code comes from the status, e.g. 403 gives HTTP_403; it is replaced
                // by the body's "code" only when that is a string, and a body that is not JSON
                // keeps the default.
                string code = $"HTTP_{(int)resp.StatusCode}";
                try {
                    using var dbg = System.Text.Json.JsonDocument.Parse(body);
                    if (dbg.RootElement.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String)
                        code = c.GetString() ?? code;
                } catch { /* ignore parse */ }
                result.Error = code;
                _log.Agent($"[PortalToken] {url} -> {(int)resp.StatusCode} {code}");
            }
            else
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                // JsonElement.GetString throws when the value is neither a string nor null, and
                // the catch below turns that into INTERNAL.
                result.Token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
                result.Email = root.TryGetProperty("email", out var e) ? e.GetString() : null;
                result.PortalUrl = root.TryGetProperty("portalUrl", out var u) ? u.GetString() : null;
                _log.Agent($"[PortalToken] issued for {result.Email}");
            }
        }
        catch (Exception ex)
        {
            _log.Error("[PortalToken] exception: " + ex.Message);
            result.Error = "INTERNAL";
        }
        // The success, HTTP-error and exception paths all reach this one broadcast; the
        // no-identity path has already sent its own reply and returned.
        _pipe.Broadcast(IpcMessage.Create("PORTAL_TOKEN_RESULT", result));
    }

    /// <summary>
    /// P5.5 Consent History — fetch the last N consent decisions from the cloud and
    /// broadcast them back to IPC tray when done.
    /// </summary>
    private async Task HandleGetConsentHistoryAsync(int limit)
    {
        var result = new ConsentHistoryReplyPayload();
        try
        {
            if (_identity is null || string.IsNullOrEmpty(_identity.AccessToken))
            {
                result.Error = "NO_IDENTITY";
                _pipe.Broadcast(IpcMessage.Create("CONSENT_HISTORY_REPLY", result));
                return;
            }

            var baseUrl = CredentialStore.GetControlPlaneUrl().TrimEnd('/');
            if (!baseUrl.EndsWith("/api/v2")) baseUrl = baseUrl.TrimEnd('/') + "/api/v2";

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _identity.AccessToken);

            // The limit is clamped to 1..50, so 0 is sent as 1, 200 as 50 and 20 unchanged.
            var url = $"{baseUrl}/remote/agents/{_identity.AgentId}/consent-history?limit={Math.Max(1, Math.Min(50, limit))}";
            var resp = await http.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                result.Error = $"HTTP_{(int)resp.StatusCode}";
                _log.Agent($"[ConsentHistory] {url} -> {(int)resp.StatusCode}");
            }
            else
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                // A successful response without an "items" array still yields an empty list, so
                // the tray can tell "no history" apart from a failed request, which sets Error.
                if (doc.RootElement.TryGetProperty("items", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    result.Items = new List<ConsentHistoryItemPayload>();
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Approved is true only for a JSON true, and EndedAt is null unless it is
                        // a string; the other fields fall back to "" when missing or null.
                        result.Items.Add(new ConsentHistoryItemPayload
                        {
                            SessionId = item.TryGetProperty("sessionId", out var si) ? si.GetString() ?? "" : "",
                            OperatorName = item.TryGetProperty("operatorName", out var on) ? on.GetString() ?? "" : "",
                            SessionType = item.TryGetProperty("sessionType", out var st) ? st.GetString() ?? "" : "",
                            Approved = item.TryGetProperty("approved", out var ap) && ap.ValueKind == System.Text.Json.JsonValueKind.True,
                            CreatedAt = item.TryGetProperty("createdAt", out var ca) ? ca.GetString() ?? "" : "",
                            EndedAt = item.TryGetProperty("endedAt", out var ea) && ea.ValueKind == System.Text.Json.JsonValueKind.String ? ea.GetString() : null,
                            Status = item.TryGetProperty("status", out var status) ? status.GetString() ?? "" : "",
                        });
                    }
                }
                else
                {
                    result.Items = new List<ConsentHistoryItemPayload>();
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error("[ConsentHistory] exception: " + ex.Message);
            result.Error = "INTERNAL";
        }
        _pipe.Broadcast(IpcMessage.Create("CONSENT_HISTORY_REPLY", result));
    }
}
