using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlriVio.Agent.Common;

/// <summary>
/// Wire shape of the on-disk policy-override file
/// (<c>state/policy-override.json.dpapi</c>).
/// </summary>
public class PolicyOverrideData
{
    /// <summary>
    /// Local tech-asserted policy mode.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("mode")]
    public string Mode { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("overrideActive")]
    public bool OverrideActive { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("setByUser")]
    public string SetByUser { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("setByUserId")]
    public string SetByUserId { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("setAt")]
    public string SetAt { get; set; } = "";

    /// <summary>
    /// ISO8601 timestamp; null = no TTL.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// DPAPI machine-scoped persistence for the local policy override at
/// <c>ProgramData\AlriVio\state\policy-override.json.dpapi</c>.
/// </summary>
public static class LocalPolicyOverride
{
    /// <summary>
    /// Built once from StateDir when the type initializes, unlike the paths in Constants, which are
    /// recomputed on every access.
    /// </summary>
    private static readonly string OverridePath =
        Path.Combine(Constants.StateDir, "policy-override.json.dpapi");

    /// <summary>
    /// Returns null when the file is absent, the DPAPI unwrap fails, or the
    /// persisted TTL has already expired. Expired entries are deleted as part
    /// of the read path (best-effort).
    /// </summary>
    public static PolicyOverrideData? Load()
    {
        if (!File.Exists(OverridePath))
            return null;
        try
        {
            var encrypted = File.ReadAllBytes(OverridePath);
            // Machine-scoped with no entropy, so any process on this machine can decrypt it,
            // unlike the files handled by WindowsEncryptionProvider.
            var plaintext = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(plaintext);
            var data = JsonSerializer.Deserialize<PolicyOverrideData>(json);
            if (data is null) return null;
            // An ExpiresAt that cannot be parsed is treated as no TTL, so the override stays
            // active.
            if (!string.IsNullOrEmpty(data.ExpiresAt)
                && DateTime.TryParse(data.ExpiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiry)
                && expiry < DateTime.UtcNow)
            {
                try { File.Delete(OverridePath); } catch { /* best-effort */ }
                return null;
            }
            return data;
        }
        catch
        {
            // Any decrypt or parse failure leaves the file on disk and returns null.
            return null;
        }
    }

    public static void Save(PolicyOverrideData data)
    {
        Directory.CreateDirectory(Constants.StateDir);
        var json = JsonSerializer.Serialize(data);
        var bytes = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        // Overwrites in place; Save applies no check on Mode or ExpiresAt.
        File.WriteAllBytes(OverridePath, encrypted);
    }

    /// <summary>
    /// Idempotent — succeeds silently if the file is absent or already deleted.
    /// IO failures (locked file, ACL) are swallowed; the next Load will see
    /// whatever is on disk and the caller can retry.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(OverridePath))
                File.Delete(OverridePath);
        }
        catch { /* best-effort */ }
    }
}
