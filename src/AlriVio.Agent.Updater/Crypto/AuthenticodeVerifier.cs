using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlriVio.Agent.Updater.Crypto;

/// <summary>
/// Verifies the Authenticode signature of an installer EXE before we run it.
/// Authenticode binds the EXE to a publisher cert, so a binary that doesn't
/// validate against the pinned cert is refused.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AuthenticodeVerifier
{
    // Pinned publisher cert subject CNs. WinVerifyTrust only checks that a
    // chain to a trusted root exists; it does NOT pin a specific cert. A
    // mis-issued EV cert from a different CA would therefore pass chain
    // validation. We additionally require the signing leaf's Subject CN to
    // equal one of these strings.
    //
    // Case-INSENSITIVE, exact-match (no Contains, no regex).
    public static readonly string[] ExpectedSubjectCns = new[]
    {
        "Zensanor IT Services srl",
    };

    /// <summary>
    /// Ok is true only when both the trust check and the CN pin pass. Detail carries the reason
    /// either way.
    /// </summary>
    public sealed record VerificationResult(bool Ok, string Detail);

    /// <summary>
    /// Verify the file at <paramref name="filePath"/> has a valid Authenticode
    /// signature chained to a trusted root AND that the leaf cert's CN matches
    /// the pinned publisher CN set. Both must hold.
    /// </summary>
    public static VerificationResult Verify(string filePath)
        => Verify(filePath, WinTrustGate.Instance, ExpectedSubjectCns);

    // Test seam: tests pass a fake IWinTrustGate so they don't have to ship a
    // signed binary. Production code calls the parameterless overload above.
    internal static VerificationResult Verify(string filePath, IWinTrustGate gate, IReadOnlyList<string> pinnedCns)
    {
        // Cheap checks run first, so WinVerifyTrust is never called on an empty or missing path.
        if (string.IsNullOrEmpty(filePath)) return new VerificationResult(false, "file path is empty");
        if (!File.Exists(filePath)) return new VerificationResult(false, $"file not found: {filePath}");

        // Step 1 — WinVerifyTrust: chain validity, signature integrity, file
        // not tampered with.
        int hr = gate.VerifyTrust(filePath);
        // Any nonzero HRESULT is a refusal. It is shown as unsigned hex, for example -2146762495
        // becomes 0x800B0101.
        if (hr != 0)
        {
            return new VerificationResult(false, $"WinVerifyTrust failed: 0x{unchecked((uint)hr):X8} ({DescribeTrustError(unchecked((uint)hr))})");
        }

        // Step 2 — pin the publisher cert by the Subject CN of the signing leaf.
        string? cn;
        // Only CryptographicException is turned into a result here. Other exceptions propagate to
        // the caller.
        try
        {
            cn = gate.ExtractSubjectCn(filePath);
        }
        catch (CryptographicException ex)
        {
            return new VerificationResult(false, $"signing certificate extraction failed: {ex.Message}");
        }
        // A null or empty CN is refused before matching, so an empty pinned entry can never match.
        if (string.IsNullOrEmpty(cn))
            return new VerificationResult(false, "could not extract Subject CN from signing certificate");

        // Exact match, ignoring case only. A CN that merely contains a pinned name does not pass.
        foreach (var expected in pinnedCns)
        {
            if (string.Equals(cn, expected, StringComparison.OrdinalIgnoreCase))
                return new VerificationResult(true, $"signed by '{cn}' (chain trusted, CN pinned)");
        }

        // An empty pinned set refuses every file.
        return new VerificationResult(false, $"Subject CN '{cn}' is not in pinned publisher set [{string.Join(", ", pinnedCns)}]");
    }

    /// <summary>
    /// These descriptions are for log text only. Unlisted codes still fail verification.
    /// </summary>
    internal static string DescribeTrustError(uint code) => code switch
    {
        0x800B0109 => "CERT_E_UNTRUSTEDROOT — root cert not trusted on this machine",
        0x800B010A => "CERT_E_CHAINING — could not build certificate chain",
        0x800B0101 => "CERT_E_EXPIRED — signing certificate expired",
        0x800B010C => "TRUST_E_REVOKED — certificate revoked",
        0x800B0100 => "TRUST_E_NOSIGNATURE — file is not signed",
        0x80096010 => "TRUST_E_BAD_DIGEST — file content does not match signed hash (tampered)",
        0x80092009 => "CRYPT_E_FILE_ERROR — could not read file or signature is corrupted",
        _ => "unknown trust error",
    };
}
