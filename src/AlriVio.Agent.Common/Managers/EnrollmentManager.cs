using System.Runtime.Versioning;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Common.Collectors;

namespace AlriVio.Agent.Common.Managers;

/// <summary>Manages agent enrollment flow: validates code, collects device profile, sends enrollment request.
/// Handles direct enrollment responses, pending status, and polling for approval.</summary>
public class EnrollmentManager
{
    private readonly ApiClient _api;
    private readonly Action<string> _urlPersister;
    private readonly Action<AgentIdentity> _identityPersister;
    private readonly Action<BootstrapIdentity>? _bootstrapPersister;
    private readonly Logger _log = Logger.Instance;

    public EnrollmentManager(
        ApiClient api,
        Action<string>? urlPersister = null,
        Action<AgentIdentity>? identityPersister = null,
        Action<BootstrapIdentity>? bootstrapPersister = null)
    {
        _api = api;
        // Defaults write to CredentialStore; tests may inject persisters instead.
        _urlPersister = urlPersister ?? CredentialStore.SaveControlPlaneUrl;
        _identityPersister = identityPersister ?? CredentialStore.Save;
        _bootstrapPersister = bootstrapPersister;
    }

    /// <summary>Consumes enrollment code and enrolls. Saves credentials on success.</summary>
    public async Task<EnrollmentResponse?> Enroll(string code, string agentVersion, string? customServerUrl = null)
    {
        var deviceProfile = DeviceProfileCollector.Collect();
        var request = new EnrollmentRequest
        {
            Code = code.ToUpperInvariant().Trim(),
            DeviceProfile = deviceProfile,
            AgentVersion = agentVersion
        };

        // Throws for a code shorter than 2 characters, because the range exceeds the length.
        _log.Agent("Enrolling with code " + request.Code[..2] + "****");

        var response = await _api.ConsumeEnrollmentCode(request, customServerUrl);

        if (response is null)
        {
            _log.Error("Enrollment failed: no response from server");
            return null;
        }

        if (response.Status == "ENROLLED")
        {
            // Direct enrollment — save credentials
            SaveCredentials(
                response.AgentId, response.CredentialId, response.AccessToken,
                response.AccessTokenExpiresAt, response.AgentBootstrapToken,
                response.AgentBootstrapTokenExpiresAt,
                response.NatsUrl, response.NatsJwt, response.NatsSeed, response.NatsExpiresAt);
            // The custom URL is persisted only on success, so a failed enrollment never changes
            // the stored server.
            if (!string.IsNullOrEmpty(customServerUrl))
                _urlPersister(customServerUrl);
            _log.Agent("Enrollment successful (direct)");
        }
        else if (response.Status == "PENDING_REVIEW")
        {
            // Will wait for approval via WaitForApproval
            _log.Agent("Enrollment pending admin review");
        }
        else
        {
            _log.Error($"Enrollment failed: {response.Status} — {response.Message}");
        }

        return response;
    }

    /// <summary>Polls enrollment status every 5s up to 30 minutes. Returns true if approved.
    /// Saves credentials on APPROVED status.</summary>
    public async Task<bool> WaitForApproval(string enrollmentId, CancellationToken ct, string? customServerUrl = null)
    {
        var deadline = DateTime.UtcNow.AddMinutes(Constants.EnrollmentTimeoutMin);

        // The 30-minute limit is wall clock time from the call, polled every 5s, roughly 360
        // polls.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // Cancellation throws OperationCanceledException from the delay instead of returning
            // false.
            await Task.Delay(5000, ct);

            var status = await _api.PollEnrollmentStatus(enrollmentId, customServerUrl);

            // A failed poll or a status still pending keeps waiting until the deadline.
            if (status is null)
                continue;

            switch (status.Status)
            {
                case "APPROVED":
                    SaveCredentials(
                        status.AgentId, status.CredentialId, status.AccessToken,
                        status.AccessTokenExpiresAt, status.AgentBootstrapToken,
                        status.AgentBootstrapTokenExpiresAt,
                        status.NatsUrl, status.NatsJwt, status.NatsSeed, status.NatsExpiresAt);
                    if (!string.IsNullOrEmpty(customServerUrl))
                        _urlPersister(customServerUrl);
                    _log.Agent("Enrollment approved by admin");
                    return true;

                case "REJECTED":
                    _log.Error("Enrollment rejected by administrator");
                    return false;

                case "EXPIRED":
                    _log.Error("Enrollment expired");
                    return false;
            }
        }

        _log.Error("Enrollment approval timeout (30 minutes)");
        return false;
    }

    private void SaveCredentials(
        string agentId,
        string credentialId,
        string accessToken,
        string expiresAt,
        string? bootstrapToken,
        string? bootstrapExpiresAt,
        string? natsUrl,
        string? natsJwt,
        string? natsSeed,
        string? natsExpiresAt)
    {
        // The main identity is saved first and on its own, so a failed bootstrap save never loses
        // it.
        _identityPersister(new AgentIdentity
        {
            AgentId = agentId ?? "",
            CredentialId = credentialId ?? "",
            AccessToken = accessToken ?? "",
            AccessTokenExpiresAt = expiresAt ?? "",
            NatsUrl = natsUrl ?? "",
            NatsJwt = natsJwt ?? "",
            NatsSeed = natsSeed ?? "",
            NatsExpiresAt = natsExpiresAt ?? ""
        });

        if (!string.IsNullOrEmpty(bootstrapToken)
            && !string.IsNullOrEmpty(bootstrapExpiresAt))
        {
            try
            {
                // An unparseable expiry skips the save and only logs it, so the agent continues on
                // the access token.
                if (DateTimeOffset.TryParse(bootstrapExpiresAt, out var parsedExpiry))
                {
                    var result = new BootstrapIdentity
                    {
                        AgentId = agentId ?? "",
                        TenantId = "",  // server doesn't return tenantId on enrollment
                        BootstrapToken = bootstrapToken,
                        IssuedAt = DateTimeOffset.UtcNow,
                        ExpiresAt = parsedExpiry  // use the server-canonical timestamp directly
                    };
                    if (_bootstrapPersister != null)
                    {
                        _bootstrapPersister(result);
                    }
                    else
                    {
                        var store = new BootstrapCredentialsStore(Constants.BootstrapPath);
                        // Blocks on the async save because this method is synchronous.
                        store.SaveAsync(result).GetAwaiter().GetResult();
                    }
                    // Logging is wrapped so a logger failure cannot turn a successful save into an
                    // error.
                    try { Logger.Instance.Agent($"Bootstrap credential saved (expires {parsedExpiry:o})"); } catch { }
                }
                else
                {
                    try { Logger.Instance.Warning($"Bootstrap expiresAt unparseable: '{bootstrapExpiresAt}' — skipping bootstrap save"); } catch { }
                }
            }
            catch (Exception bootEx)
            {
                try { Logger.Instance.Error($"Bootstrap save failed: {bootEx.Message} — agent will fall back to legacy access_token only"); } catch { }
            }
        }
        else if (string.IsNullOrEmpty(bootstrapToken))
        {
            try { Logger.Instance.Warning("Enrollment response missing agentBootstrapToken — agent on legacy access_token only (server may be pre-Plan-1)"); } catch { }
        }
    }
}
