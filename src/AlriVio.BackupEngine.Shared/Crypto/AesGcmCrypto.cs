using System.Security.Cryptography;

namespace AlriVio.BackupEngine.Shared.Crypto;

/// <summary>
/// AES-256-GCM decryption of backup image blocks.
///
/// Header layout per block (28 bytes overhead):
///   [0..12)   IV — 12-byte nonce
///   [12..28)  tag — 16-byte authentication tag
///   [28..)    ciphertext
/// </summary>
public static class AesGcmCrypto
{
    public const int IvLen     = 12;
    public const int TagLen    = 16;
    public const int HeaderLen = IvLen + TagLen; // 28

    /// <summary>
    /// Decrypt an AES-256-GCM block with optional AAD.
    /// Throws <see cref="CryptographicException"/> on auth failure.
    /// </summary>
    public static byte[] Decrypt(byte[] encrypted, byte[] key, byte[]? aad = null)
    {
        // A blob of exactly 28 bytes is valid and decrypts to an empty array.
        if (encrypted.Length < HeaderLen)
            throw new InvalidOperationException(
                $"Encrypted blob too short: {encrypted.Length} < {HeaderLen}");

        var iv    = encrypted.AsSpan(0, IvLen);
        var tag   = encrypted.AsSpan(IvLen, TagLen);
        var ctData = encrypted.AsSpan(HeaderLen); // pure ciphertext
        // GCM plaintext length always equals the ciphertext length, so the output needs no padding
        // room.
        var plain = new byte[ctData.Length];

        // The tag size passed here must match the 16-byte tag stored in the header. The key must
        // be 16, 24 or 32 bytes, or the constructor throws.
        using var aesGcm = new AesGcm(key, TagLen);
        // Data encrypted with AAD must be decrypted with the same AAD, or authentication fails.
        // Passing null here is not the same as passing an empty array.
        if (aad is not null)
            aesGcm.Decrypt(iv, ctData, tag, plain, aad);
        else
            aesGcm.Decrypt(iv, ctData, tag, plain);

        return plain;
    }

    /// <summary>
    /// Convert up to the first 32 hex chars of a hash to a byte[] AAD.
    /// </summary>
    public static byte[] ExtractAadFromHash(string hashHex)
    {
        // Only the first 32 hex chars are used, so at most 16 bytes of AAD. A 64-char SHA-256 hex
        // string yields 16 bytes, and a 10-char string yields 5 bytes.
        var hex = hashHex.Length >= 32 ? hashHex[..32] : hashHex;
        // With an odd length the last hex char is dropped by the integer division. A non-hex pair
        // makes Convert.ToByte throw FormatException.
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }
}
