using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Common.Security;
using Logger = AlriVio.Agent.Common.Logger;

namespace AlriVio.Agent.Common;

/// <summary>
/// Enrolled identity + control plane URL, machine-bound via
/// <see cref="WindowsEncryptionProvider"/>. See
/// <c>Constants.IdentityPath</c> / <c>Constants.ControlPlaneUrlPath</c>.
/// </summary>
public static class CredentialStore
{
    private static readonly WindowsEncryptionProvider Encryption = new();

    public static void Save(AgentIdentity identity)
    {
        // The state directory is created before the idempotency check, so the final write cannot
        // fail on a missing folder.
        Directory.CreateDirectory(Constants.StateDir);
        var json = System.Text.Json.JsonSerializer.Serialize(identity);
        // Idempotency guard: if the existing file still decrypts to the same
        // payload, skip the write.
        try
        {
            if (File.Exists(Constants.IdentityPath))
            {
                var existing = File.ReadAllBytes(Constants.IdentityPath);
                var plaintext = Encryption.Unprotect(existing);
                var existingJson = System.Text.Encoding.UTF8.GetString(plaintext);
                // Compares the serialized JSON text, so any field change or reordering still
                // triggers a rewrite.
                if (existingJson == json)
                    return;
            }
        }
        catch { /* fall through to write */ }
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        var encrypted = Encryption.Protect(bytes);
        File.WriteAllBytes(Constants.IdentityPath, encrypted);
    }

    public static AgentIdentity? Load()
    {
        if (!File.Exists(Constants.IdentityPath)) return null;
        byte[] bytes;
        try { bytes = File.ReadAllBytes(Constants.IdentityPath); }
        // A caller without access to the state directory is treated as having
        // no identity.
        catch (UnauthorizedAccessException) { return null; }
        catch (Exception e)
        {
            // A logging failure is swallowed so that a broken logger cannot turn a missing
            // identity into an exception.
            try { Logger.Instance.Error($"CredentialStore: identity read failed: {e.Message}"); } catch { }
            return null;
        }
        byte[] plaintext;
        try
        {
            plaintext = Encryption.Unprotect(bytes);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Fall back to the older null-entropy machine DPAPI blob and
            // re-save it under the current scheme.
            try
            {
                // Older blobs were machine-scoped DPAPI with no entropy, so they decrypt here even
                // after the current provider rejects them.
                plaintext = System.Security.Cryptography.ProtectedData.Unprotect(
                    bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }
            catch
            {
                try { Logger.Instance.Error($"CredentialStore: identity blob unreadable ({e.Message}) — treating as not enrolled"); } catch { }
                return null;
            }
            try { Logger.Instance.Warning("CredentialStore: migrating identity blob from v0 (null-entropy) to v1 (entropy-baked)"); } catch { }
            var idMigrated = System.Text.Json.JsonSerializer.Deserialize<AgentIdentity>(System.Text.Encoding.UTF8.GetString(plaintext));
            // Save rewrites the file under the current scheme, so the next Load takes the direct
            // path. A JSON null is returned without being saved.
            if (idMigrated is not null) Save(idMigrated);
            return idMigrated;
        }
        var json = System.Text.Encoding.UTF8.GetString(plaintext);
        // Deserialization errors on this path are not caught and reach the caller, unlike on the
        // read and decrypt steps.
        return System.Text.Json.JsonSerializer.Deserialize<AgentIdentity>(json);
    }

    public static void Delete()
    {
        if (File.Exists(Constants.IdentityPath)) File.Delete(Constants.IdentityPath);
    }

    public static bool Exists() => File.Exists(Constants.IdentityPath);

    public static void SaveControlPlaneUrl(string url)
    {
        // Never persist a malformed URL — normalize-or-discard.
        if (!ControlPlaneUrl.TryNormalize(url, out var normalized))
        {
            try { Logger.Instance.Warning($"CredentialStore: refusing to save malformed control-plane URL ('{url}')"); } catch { }
            return;
        }
        Directory.CreateDirectory(Constants.StateDir);
        File.WriteAllText(Constants.ControlPlaneUrlPath, normalized);
    }

    public static string GetControlPlaneUrl()
    {
        if (File.Exists(Constants.ControlPlaneUrlPath))
        {
            // The file is read with no fallback for read errors; an IOException reaches the
            // caller.
            var stored = File.ReadAllText(Constants.ControlPlaneUrlPath).Trim();
            // A corrupt file degrades to the default URL.
            if (ControlPlaneUrl.IsValid(stored))
            {
                // Migrate a stored portal host to the agent host in place.
                if (stored.Contains("portal.controlplane.example"))
                {
                    stored = stored.Replace("portal.controlplane.example", "agent.controlplane.example");
                    try { File.WriteAllText(Constants.ControlPlaneUrlPath, stored); } catch { }
                }
                return stored;
            }
            // The malformed file is overwritten with the default so that later calls do not warn
            // again.
            try { Logger.Instance.Warning($"CredentialStore: ignoring malformed control-plane-url.txt ('{stored}') — using default https://agent.controlplane.example/api/v2"); } catch { }
            try { File.WriteAllText(Constants.ControlPlaneUrlPath, "https://agent.controlplane.example/api/v2"); } catch { }
        }
        // This literal matches Constants.DefaultControlPlaneUrl, so the two must be kept in step.
        return "https://agent.controlplane.example/api/v2";
    }

    // ─────────────────────────────────────────────
    // Portal credentials for the tray's portal login flow, stored under
    // Constants.UserDataDir.
    public static void SavePortalCredentials(string username, string password)
    {
        Directory.CreateDirectory(Constants.UserDataDir);
        var payload = new PortalCredentials { Username = username, Password = password };
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        // Uses the same provider as the machine identity, even though the file sits in the
        // per-user folder.
        var encrypted = Encryption.Protect(bytes);
        File.WriteAllBytes(Constants.PortalCredentialsPath, encrypted);
    }

    public static PortalCredentials? LoadPortalCredentials()
    {
        if (!File.Exists(Constants.PortalCredentialsPath))
            return null;
        // Read errors here are not caught, unlike the decrypt and parse steps below.
        var first = File.ReadAllBytes(Constants.PortalCredentialsPath);
        byte[] plaintext;
        try
        {
            plaintext = Encryption.Unprotect(first);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Fall back to the older null-entropy machine DPAPI blob.
            try
            {
                plaintext = System.Security.Cryptography.ProtectedData.Unprotect(
                    first, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }
            catch { return null; }
            var migrated = System.Text.Json.JsonSerializer.Deserialize<PortalCredentials>(System.Text.Encoding.UTF8.GetString(plaintext));
            // Re-save under the current scheme so the next load decrypts directly.
            if (migrated is not null) { try { SavePortalCredentials(migrated.Username, migrated.Password); } catch { } }
            return migrated;
        }
        catch { return null; }
        try { return System.Text.Json.JsonSerializer.Deserialize<PortalCredentials>(System.Text.Encoding.UTF8.GetString(plaintext)); }
        catch { return null; }
    }

    public static void DeletePortalCredentials()
    {
        if (File.Exists(Constants.PortalCredentialsPath)) File.Delete(Constants.PortalCredentialsPath);
    }

    public static bool PortalCredentialsExist() => File.Exists(Constants.PortalCredentialsPath);

    /// <summary>Persist the in-flight support-request state under user-data.
    /// Best-effort; a failed write is ignored.</summary>
    public static void SaveSupportRequestState(SupportRequestState state)
    {
        // Written in place with no temp file, so a crash during the write can leave partial JSON,
        // which the loader then treats as null.
        try { Directory.CreateDirectory(Constants.UserDataDir); File.WriteAllText(Constants.SupportRequestStatePath, System.Text.Json.JsonSerializer.Serialize(state)); } catch { }
    }
    /// <summary>Load the persisted in-flight support-request state, or null.</summary>
    public static SupportRequestState? LoadSupportRequestState()
    {
        if (!File.Exists(Constants.SupportRequestStatePath)) return null;
        // Unreadable or unparsable JSON is reported as no pending request.
        try { return System.Text.Json.JsonSerializer.Deserialize<SupportRequestState>(File.ReadAllText(Constants.SupportRequestStatePath)); } catch { return null; }
    }
    /// <summary>Clear the persisted in-flight state.</summary>
    public static void ClearSupportRequestState()
    {
        try { if (File.Exists(Constants.SupportRequestStatePath)) File.Delete(Constants.SupportRequestStatePath); } catch { }
    }

    /// <summary>
    /// Persist the portal tickets snapshot to <see cref="Constants.SupportTicketsStatePath"/>
    /// as plain JSON. Best-effort.
    /// </summary>
    public static void SaveSupportTicketsSnapshot(SupportTicketsSnapshot snapshot)
    {
        try
        {
            Directory.CreateDirectory(Constants.UserDataDir);
            File.WriteAllText(Constants.SupportTicketsStatePath, System.Text.Json.JsonSerializer.Serialize(snapshot));
        }
        catch { }
    }
    /// <summary>Load the persisted tickets snapshot, or null.</summary>
    public static SupportTicketsSnapshot? LoadSupportTicketsSnapshot()
    {
        if (!File.Exists(Constants.SupportTicketsStatePath)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<SupportTicketsSnapshot>(File.ReadAllText(Constants.SupportTicketsStatePath)); } catch { return null; }
    }
    /// <summary>Clear the tickets snapshot.</summary>
    public static void ClearSupportTicketsSnapshot()
    {
        try { if (File.Exists(Constants.SupportTicketsStatePath)) File.Delete(Constants.SupportTicketsStatePath); } catch { }
    }
}

public class PortalCredentials
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// The in-flight support-request state, persisted to user-data so it survives a
/// restart of the tray or the service.
/// </summary>
public class SupportRequestState
{
    [System.Text.Json.Serialization.JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    /// <summary>
    /// Request status, e.g. PENDING while still waiting.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; set; } = "PENDING";

    /// <summary>Server-issued ticket identifier for display.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("ticketId")]
    public string? TicketId { get; set; }

    /// <summary>When the request was filed.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("requestedAt")]
    public DateTime RequestedAt { get; set; }

    /// <summary>The expected response window in minutes.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("slaResponseMinutes")]
    public int? SlaResponseMinutes { get; set; }

    /// <summary>
    /// Name of the tech who took the request.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("takenByName")]
    public string? TakenByName { get; set; }

    /// <summary>
    /// Ticket sequence number shown to the user.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ticketSeq")]
    public int TicketSeq { get; set; }
}

/// <summary>
/// Portal tickets snapshot written to <see cref="Constants.SupportTicketsStatePath"/>.
/// </summary>
public class SupportTicketsSnapshot
{
    [System.Text.Json.Serialization.JsonPropertyName("totalActive")]
    public int TotalActive { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tickets")]
    public List<Ipc.SupportTicketEntry> Tickets { get; set; } = new();

    /// <summary>Identifiers of tickets the user dismissed; default empty.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("dismissedTicketIds")]
    public List<string> DismissedTicketIds { get; set; } = new();
}
