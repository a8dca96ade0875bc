namespace AlriVio.Agent.Common.Security;

/// <summary>
/// Authenticode verification of files.
/// </summary>
internal interface IWinTrustGate
{
    /// <summary>
    /// Verifies the file's signature and returns the verification result code.
    /// </summary>
    int VerifyTrust(string filePath);

    /// <summary>Extracts the leaf cert's Subject CN, or <c>null</c> if none.</summary>
    string? ExtractSubjectCn(string filePath);

    /// <summary>
    /// Extracts the leaf cert's thumbprint, or <c>null</c> if no cert / parse error.
    /// </summary>
    string? ExtractThumbprint(string filePath);

    /// <summary>
    /// True when the file is signed via a catalog rather than embedded.
    /// </summary>
    bool IsCatalogSigned(string filePath);
}
