using System.Security.Cryptography;

namespace AlriVio.Agent.Common.Security;

/// <summary>
/// Authenticode checks over <see cref="WinTrustGate"/>. <see cref="Verify"/> gates the agent's own
/// installer: the chain must be trusted AND the signing leaf's Subject CN must be one of the pinned
/// publisher names. <see cref="IsTrustedSigned"/> judges any process image for the guard: chain
/// only, embedded or catalog signature.
/// </summary>
public static class AuthenticodeVerifier
{
    /// <summary>Pinned publisher Subject CNs, exact match ignoring case (the updater pins the same).</summary>
    public static readonly string[] ExpectedSubjectCns = { "Zensanor IT Services srl" };

    /// <summary>Ok only when the trust check and the CN pin both pass; Detail gives the reason either way.</summary>
    public sealed record VerificationResult(bool Ok, string Detail);

    public static VerificationResult Verify(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return new(false, "file path is empty");
        if (!File.Exists(filePath)) return new(false, $"file not found: {filePath}");

        int hr;
        try { hr = WinTrustGate.Instance.VerifyTrust(filePath); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new(false, $"WinVerifyTrust unavailable: {ex.Message}");
        }
        if (hr != 0) return new(false, $"WinVerifyTrust failed: 0x{unchecked((uint)hr):X8}");

        string? cn;
        try { cn = WinTrustGate.Instance.ExtractSubjectCn(filePath); }
        catch (CryptographicException ex) { return new(false, $"signing certificate extraction failed: {ex.Message}"); }
        if (string.IsNullOrEmpty(cn)) return new(false, "could not extract Subject CN from signing certificate");

        return ExpectedSubjectCns.Any(expected => string.Equals(cn, expected, StringComparison.OrdinalIgnoreCase))
            ? new(true, $"signed by '{cn}' (chain trusted, CN pinned)")
            : new(false, $"Subject CN '{cn}' is not in pinned publisher set [{string.Join(", ", ExpectedSubjectCns)}]");
    }

    /// <summary>
    /// True for a trusted embedded or catalog signature, false for none or an untrusted one, null
    /// when it cannot be judged (missing file, no wintrust.dll). Callers treat null as "keep": the
    /// guard quarantines only a binary known to be unsigned.
    /// </summary>
    public static bool? IsTrustedSigned(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return null;
            return WinTrustGate.Instance.VerifyTrust(filePath) == 0 || WinTrustGate.Instance.IsCatalogSigned(filePath);
        }
        catch (Exception) { return null; }
    }
}
