using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Common.Security;

/// <summary>
/// Windows <see cref="IEncryptionProvider"/> backed by DPAPI local-machine
/// (<see cref="DataProtectionScope.LocalMachine"/>). DPAPI output is self-describing, so the
/// envelope carries no keyed KDF material; a constant optional entropy is supplied on both
/// protect and unprotect.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsEncryptionProvider : IEncryptionProvider
{
    /// <summary>
    /// Optional entropy: the UTF-8 bytes of a constant string.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

    /// <summary>
    /// The same Entropy must be passed to Unprotect, and because the scope is LocalMachine the data
    /// can only be decrypted on this machine.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> plaintext) =>
        ProtectedData.Protect(plaintext.ToArray(), Entropy, DataProtectionScope.LocalMachine);

    /// <summary>
    /// Throws CryptographicException when the envelope was produced with other entropy, on another
    /// machine, or has been altered.
    /// </summary>
    public byte[] Unprotect(ReadOnlySpan<byte> envelope) =>
        ProtectedData.Unprotect(envelope.ToArray(), Entropy, DataProtectionScope.LocalMachine);
}
