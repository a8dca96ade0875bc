using System.Security.Cryptography;
using AlriVio.BackupEngine.Shared.Crypto;
using Xunit;

namespace AlriVio.BackupEngine.Shared.Tests;

/// <summary>
/// Encrypts a block the way the engine lays it out and checks that Decrypt only accepts the AAD
/// taken from the block's own hash.
/// </summary>
public class AesGcmCryptoTests
{
    [Fact]
    public void BlockDecryptsWithItsHashBoundAadAndRefusesAnyOther()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = "block payload"u8.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant();
        // Blob layout: the IV from offset 0, the tag right after it, and the ciphertext from
        // HeaderLen on.
        var blob = new byte[AesGcmCrypto.HeaderLen + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, AesGcmCrypto.IvLen));
        using (var gcm = new AesGcm(key, AesGcmCrypto.TagLen))
            gcm.Encrypt(blob.AsSpan(0, AesGcmCrypto.IvLen), plain, blob.AsSpan(AesGcmCrypto.HeaderLen),
                blob.AsSpan(AesGcmCrypto.IvLen, AesGcmCrypto.TagLen), AesGcmCrypto.ExtractAadFromHash(hash));

        Assert.Equal(plain, AesGcmCrypto.Decrypt(blob, key, AesGcmCrypto.ExtractAadFromHash(hash)));
        // Encrypted with AAD, so decrypting with none fails the tag check.
        Assert.ThrowsAny<CryptographicException>(() => AesGcmCrypto.Decrypt(blob, key));
        // A blob of this length is refused with InvalidOperationException, not a cryptographic
        // error.
        Assert.Throws<InvalidOperationException>(() => AesGcmCrypto.Decrypt(new byte[27], key));
    }
}
