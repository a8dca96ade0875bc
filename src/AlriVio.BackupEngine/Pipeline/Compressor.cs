using System.IO.Compression;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>Brotli (quality 4) on each new block; RestoreJob.DecompressBlock is the inverse.</summary>
public sealed class Compressor
{
    private const int Quality = 4;
    /// <summary>
    /// Brotli takes the window as log2 of its size, here 4 MiB.
    /// </summary>
    private const int Window = 22;
    private readonly bool _enabled;

    public Compressor(bool enabled) => _enabled = enabled;

    public void Compress(BlockData block)
    {
        if (_enabled)
        {
            // Sized for the worst case, so a false result means a codec failure, not a short
            // buffer.
            var output = new byte[BrotliEncoder.GetMaxCompressedLength(block.Data.Length)];
            if (!BrotliEncoder.TryCompress(block.Data, output, out var written, Quality, Window))
                throw new InvalidOperationException($"Brotli compression failed for block {block.Hash}");
            block.Data = output[..written];
            block.IsCompressed = true;
        }
        // Set even when compression is off, when it equals the plain length.
        block.CompressedSize = block.Data.Length;
    }
}
