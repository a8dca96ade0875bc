namespace AlriVio.Agent.Updater.Crypto;

/// <summary>
/// Hardcoded set of Ed25519 public keys this updater accepts. Indexed by
/// <c>signingKeyId</c> from the update manifest.
/// </summary>
public static class PinnedKeys
{
    /// <summary>
    /// Public keys by key id. Keys in the staging scope are only trusted when
    /// the caller opts into staging-key trust.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ByKeyId =
        new Dictionary<string, string>
        {
            ["alrivio-prod-2026"] = "",
            ["alrivio-staging-2026"] = "zOGb4M9rE3Ic1kN2dbrpjS21E5GGDwyYOLSaw6mgVEw=",
        };

    /// <summary>
    /// Returns decoded key bytes, or null when the id is unknown, the value is empty or base64
    /// decoding fails.
    /// </summary>
    public static byte[]? TryGet(string keyId)
    {
        // An empty pinned value is treated the same as an unknown id.
        if (!ByKeyId.TryGetValue(keyId, out var b64) || string.IsNullOrEmpty(b64))
            return null;
        try { return Convert.FromBase64String(b64); }
        catch { return null; }
    }

    /// <summary>
    /// Returns true if the supplied keyId is in the "-staging-" scope. Used to
    /// gate staging-only keys that must not be trusted by default.
    /// </summary>
    public static bool IsStagingScoped(string keyId)
        => !string.IsNullOrEmpty(keyId) && keyId.Contains("-staging-", StringComparison.OrdinalIgnoreCase);
}
