namespace AlriVio.Agent.Platform;

/// <summary>
/// Sigurno cuvanje tajni po servisu i nalogu.
/// </summary>
public interface ICredentialStore
{
    Task SetAsync(string service, string account, string secret, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no secret is stored for that service and account pair.
    /// </summary>
    Task<string?> GetAsync(string service, string account, CancellationToken ct = default);
    Task DeleteAsync(string service, string account, CancellationToken ct = default);
    /// <summary>
    /// Lets callers check whether the platform store can be used before they call SetAsync or
    /// GetAsync.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
}

/// <summary>
/// Zastita i otpakivanje podataka sa platformskim primitivama.
/// </summary>
public interface IEncryptionProvider
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> envelope);
}
