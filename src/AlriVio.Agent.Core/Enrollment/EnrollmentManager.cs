/*
 * Enrolls the device with a control plane and keeps the resulting identity in a credential store.
 * EnrollAsync points the shared ApiClient at the given URL, builds a device profile from collected
 * system info and submits the normalised code. It then either accepts an immediate identity or
 * polls by enrollment ID until approval, rejection or timeout, stores the identity as JSON under
 * one fixed service/account pair, and installs its access token as the client's bearer.
 * TryLoadAsync reads that entry back, PersistAsync overwrites it, and ResetAsync deletes it and
 * clears the bearer.
 */
namespace AlriVio.Agent.Core.Enrollment;

using System.Net.Http;
using System.Text.Json;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Platform;

/// <summary>
/// Orchestrates enrollment of this device with the control plane.
/// Flow: (1) collect system info, (2) submit the enrollment code (polling while
/// pending review), (3) persist the returned identity.
/// </summary>
public sealed class EnrollmentManager
{
    /// <summary>
    /// Together with IdentityAccount this names the single credential-store entry that
    /// TryLoadAsync, PersistAsync and ResetAsync all use; changing either value orphans identities
    /// already stored on enrolled devices.
    /// </summary>
    public const string CredentialService = "com.alrivio.agent";
    public const string IdentityAccount = "identity";
    /// <summary>
    /// Delay before every status poll, the first included; with the defaults of 5 s and 30 min,
    /// PollUntilApprovedAsync makes at most about 360 polls.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MaxApprovalWait { get; init; } = TimeSpan.FromMinutes(30);

    private readonly ApiClient _api;
    private readonly ICredentialStore _credentialStore;
    private readonly ISystemInfoCollector _systemInfoCollector;
    private readonly IPlatformLogger _logger;
    private readonly string _agentVersion;
    private readonly string _platformOsType;

    public EnrollmentManager(
        ApiClient api,
        ICredentialStore credentialStore,
        ISystemInfoCollector systemInfoCollector,
        IPlatformLogger logger,
        string agentVersion,
        string platformOsType)
    {
        _api = api;
        _credentialStore = credentialStore;
        _systemInfoCollector = systemInfoCollector;
        _logger = logger;
        _agentVersion = agentVersion;
        _platformOsType = platformOsType;
    }

    /// <summary>
    /// Shared by PersistAsync and TryLoadAsync so stored identities round-trip with the same
    /// camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Returns null both when nothing is stored and when the stored JSON cannot be deserialised, so
    /// only the error log tells a corrupt entry from a missing one.
    /// </summary>
    public async Task<AgentIdentity?> TryLoadAsync(CancellationToken ct)
    {
        var blob = await _credentialStore.GetAsync(CredentialService, IdentityAccount, ct).ConfigureAwait(false);
        if (blob is null) return null;
        try
        {
            return JsonSerializer.Deserialize<AgentIdentity>(blob, Json);
        }
        catch (Exception ex)
        {
            _logger.Error("enrollment", "failed-to-deserialise-stored-identity", ex);
            return null;
        }
    }

    public async Task<AgentIdentity> EnrollAsync(string enrollmentCode, string controlPlaneUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(enrollmentCode))
            throw new ArgumentException("Enrollment code is required", nameof(enrollmentCode));

        // Must come before the enrollment call and the polling, which both go through this client.
        _api.UpdateBaseUrl(controlPlaneUrl);

        _logger.Info("enrollment", "collecting device profile");
        var sys = await _systemInfoCollector.CollectAsync(ct).ConfigureAwait(false);
        var profile = ToDeviceProfile(sys);

        // The code is normalised before submission: " ab12-cd " becomes "AB12-CD".
        var request = new EnrollmentRequest
        {
            Code = enrollmentCode.Trim().ToUpperInvariant(),
            DeviceProfile = profile,
            AgentVersion = _agentVersion,
        };

        _logger.Info("enrollment", $"submitting enrollment code to {controlPlaneUrl}");
        var response = await _api.ConsumeEnrollmentCodeAsync(request, ct).ConfigureAwait(false);

        AgentIdentity identity;
        // ENROLLED (or APPROVED) without both a token and an agent ID does not match here. It
        // falls through and is thrown as a rejection.
        if ((string.Equals(response.Status, "ENROLLED", StringComparison.OrdinalIgnoreCase) || string.Equals(response.Status, "APPROVED", StringComparison.OrdinalIgnoreCase))
            && response.AccessToken is not null && response.AgentId is not null)
        {
            // A missing credential ID or expiry is stored as an empty string rather than null.
            identity = BuildIdentity(response.AgentId, response.CredentialId ?? "", response.AccessToken, response.AccessTokenExpiresAt ?? "", controlPlaneUrl);
            _logger.Info("enrollment", "approved immediately");
        }
        else if (string.Equals(response.Status, "PENDING_REVIEW", StringComparison.OrdinalIgnoreCase) && response.EnrollmentId is not null)
        {
            _logger.Info("enrollment", $"pending review enrollmentId={response.EnrollmentId}; polling every {PollInterval.TotalSeconds:F0}s");
            // Returns only on approval; rejection, timeout and cancellation surface as exceptions
            // and skip persistence.
            identity = await PollUntilApprovedAsync(response.EnrollmentId, controlPlaneUrl, ct).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidOperationException(
                $"Enrollment rejected: status={response.Status} message={response.Message}");
        }

        // Persist durably so the next service restart skips this step.
        await PersistAsync(identity, ct).ConfigureAwait(false);
        // Set only after the identity is stored; if PersistAsync throws, the client keeps its
        // previous bearer.
        _api.SetBearer(identity.AccessToken);

        _logger.Info("enrollment", $"persisted identity agentId={identity.AgentId}");
        return identity;
    }

    /// <summary>
    /// Waits PollInterval before each poll, so even a quick approval takes at least one interval. A
    /// failed poll, including a cancelled HTTP call, is logged and retried, and the next loop's
    /// cancellation check then ends it. Any status other than REJECTED, and an APPROVED response
    /// lacking an agent ID or token, keeps the loop going until the deadline.
    /// </summary>
    private async Task<AgentIdentity> PollUntilApprovedAsync(string enrollmentId, string controlPlaneUrl, CancellationToken ct)
    {
        // The deadline uses wall-clock UTC, so a system clock change shortens or lengthens the
        // wait.
        var deadline = DateTime.UtcNow + MaxApprovalWait;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            EnrollmentStatusResponse status;
            try
            {
                status = await _api.PollEnrollmentStatusAsync(enrollmentId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning("enrollment", $"poll error — will retry", ex);
                continue;
            }

            if (string.Equals(status.Status, "APPROVED", StringComparison.OrdinalIgnoreCase)
                && status.AgentId is not null && status.AccessToken is not null)
            {
                return BuildIdentity(status.AgentId, status.CredentialId ?? "", status.AccessToken, status.AccessTokenExpiresAt ?? "", controlPlaneUrl);
            }
            if (string.Equals(status.Status, "REJECTED", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Enrollment rejected by administrator.");
            }
        }
        throw new TimeoutException($"Enrollment not approved within {MaxApprovalWait.TotalMinutes:F0} minutes.");
    }

    /// <summary>
    /// Overwrites any identity already stored under the same entry.
    /// </summary>
    public async Task PersistAsync(AgentIdentity identity, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(identity, Json);
        await _credentialStore.SetAsync(CredentialService, IdentityAccount, json, ct).ConfigureAwait(false);
    }

    /// <summary>Erase any stored enrollment state — for uninstall / re-provision.</summary>
    public async Task ResetAsync(CancellationToken ct)
    {
        // Removes the stored identity and clears the bearer that EnrollAsync installed.
        await _credentialStore.DeleteAsync(CredentialService, IdentityAccount, ct).ConfigureAwait(false);
        _api.SetBearer(null);
    }

    /// <summary>
    /// EnrolledAt is the current UTC time in the round-trip "O" format.
    /// </summary>
    private AgentIdentity BuildIdentity(string agentId, string credentialId, string token, string expires, string controlPlaneUrl) =>
        new()
        {
            AgentId = agentId,
            CredentialId = credentialId,
            AccessToken = token,
            AccessTokenExpiresAt = expires,
            ControlPlaneUrl = controlPlaneUrl,
            EnrolledAt = DateTime.UtcNow.ToString("O"),
        };

    /// <summary>
    /// Hostname fills both ComputerName and Hostname, and Model fills both ModelIdentifier and
    /// ModelName. Uptime is truncated to whole seconds (90.7 s becomes 90), and a null active user
    /// becomes an empty string.
    /// </summary>
    private DeviceProfile ToDeviceProfile(SystemInfo sys)
    {
        var profile = new DeviceProfile
        {
            ComputerName = sys.Hostname,
            Hostname = sys.Hostname,
            OsType = _platformOsType,
            OsName = sys.OsName,
            OsVersion = sys.OsVersion,
            OsBuild = sys.OsBuild,
            CpuCores = sys.CpuCores,
            CpuModel = sys.CpuModel,
            RamTotalBytes = sys.RamTotalBytes,
            SerialNumber = sys.SerialNumber,
            HardwareUuid = sys.MachineUuid,
            ModelIdentifier = sys.Model,
            ModelName = sys.Model,
            UptimeSeconds = (long)sys.Uptime.TotalSeconds,
            CurrentUser = sys.ActiveUser ?? "",
        };
        foreach (var nic in sys.NetworkInterfaces)
        {
            // Each interface contributes one MAC entry plus one IP entry per address, all tagged
            // with the interface name.
            profile.MacAddresses.Add(new MacAddress { Interface = nic.Name, Address = nic.MacAddress });
            foreach (var ip in nic.IpAddresses)
                profile.IpAddresses.Add(new IpAddress { Interface = nic.Name, Address = ip, IsIpv6 = ip.Contains(':', StringComparison.Ordinal) });
        }
        return profile;
    }
}
