using System.Security.Cryptography;
using AlriVio.BackupEngine.Shared.Crypto;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// AES-256-GCM on each new block, as nonce(12)‖tag(16)‖ciphertext, the layout RestoreJob and
/// AesGcmCrypto read. The block key is HKDF-SHA256 of the job key with the given salt, or with the
/// fixed (all-zero) salt when none is given. With useAad, the block hash is bound as AAD.
/// </summary>
public sealed class Encryptor
{
    private static readonly byte[] BlockKeyInfo = "backup-block-key"u8.ToArray();
    private readonly bool _useAad;

    public Encryptor(string mode, string? key, string? salt, bool useAad)
    {
        _useAad = useAad;
        if (string.IsNullOrEmpty(key) || mode == "none") return;
        BlockKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, Convert.FromBase64String(key), 32,
            salt == null ? [] : Convert.FromBase64String(salt), BlockKeyInfo);
    }

    /// <summary>The derived key the blocks are encrypted with (wrapped into the manifest).</summary>
    public byte[]? BlockKey { get; }

    public bool IsEnabled => BlockKey != null;

    public bool AadBound => IsEnabled && _useAad;

    /// <summary>The manifest's blockKeyId: the first 16 hex digits of the block key's SHA-256.</summary>
    public string BlockKeyId => Convert.ToHexString(SHA256.HashData(BlockKey!))[..16].ToLowerInvariant();

    /// <summary>The manifest's wrappedBlockKey: the block key sealed under the manifest key, hex.</summary>
    public string WrapBlockKey(byte[] manifestKey) => Convert.ToHexString(Seal(BlockKey!, manifestKey)).ToLowerInvariant();

    public static string GenerateRandomSaltBase64() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public void Encrypt(BlockData block)
    {
        if (BlockKey != null)
            block.Data = Seal(block.Data, BlockKey, _useAad ? AesGcmCrypto.ExtractAadFromHash(block.Hash) : null);
        block.EncryptedSize = block.Data.Length;
    }

    /// <summary>AES-256-GCM with a random nonce, laid out nonce‖tag‖ciphertext.</summary>
    public static byte[] Seal(byte[] plain, byte[] key, byte[]? aad = null)
    {
        var blob = new byte[AesGcmCrypto.HeaderLen + plain.Length];
        var nonce = blob.AsSpan(0, AesGcmCrypto.IvLen);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, AesGcmCrypto.TagLen);
        gcm.Encrypt(nonce, plain, blob.AsSpan(AesGcmCrypto.HeaderLen),
            blob.AsSpan(AesGcmCrypto.IvLen, AesGcmCrypto.TagLen), aad);
        return blob;
    }
}
