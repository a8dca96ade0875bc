using System.Security.Cryptography;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// One content-defined block on its way from the chunker to the uploader. Data holds the
/// plaintext, then the Brotli bytes, then nonce‖tag‖ciphertext as the stages replace it.
/// </summary>
public sealed class BlockData
{
    /// <summary>Lowercase hex SHA-256 of the plaintext.</summary>
    public required string Hash { get; init; }
    /// <summary>The scanned file's path, with ":stream:$DATA" appended for an alternate stream.</summary>
    public string? SourcePath { get; init; }
    public required byte[] Data { get; set; }
    public int OriginalSize { get; init; }
    public int CompressedSize { get; set; }
    public int EncryptedSize { get; set; }
    public bool IsCompressed { get; set; }
    public bool IsDuplicate { get; set; }

    public static BlockData FromPlaintext(byte[] data, string? sourcePath) => new()
    {
        Hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
        SourcePath = sourcePath,
        Data = data,
        OriginalSize = data.Length
    };
}
