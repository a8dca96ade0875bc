namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// Shannon entropy estimator (bits per byte; 0..8).
/// ASCII text hovers around 4.5. Encrypted files are typically 7.95+.
/// We sample the first 4 KiB of a modified file to keep this cheap even on
/// multi-GB backups.
/// </summary>
public static class ShannonEntropy
{
    public static double Compute(ReadOnlySpan<byte> data)
    {
        // An empty input returns 0, which would always read as low entropy.
        if (data.Length == 0) return 0;
        Span<int> counts = stackalloc int[256];
        for (var i = 0; i < data.Length; i++) counts[data[i]]++;
        double entropy = 0;
        var n = data.Length;
        // Example: 256 bytes with every value appearing once gives exactly 8 bits. A buffer
        // holding a single repeated byte gives 0.
        for (var i = 0; i < 256; i++)
        {
            if (counts[i] == 0) continue;
            var p = (double)counts[i] / n;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }

    /// <summary>Reads up to <paramref name="sampleBytes"/> (at most 8 KiB) from
    /// the head of the file and computes entropy.</summary>
    public static double Sample(string filePath, int sampleBytes = 4096)
    {
        // Sharing read, write and delete lets the sample be taken while another process still has
        // the file open.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The buffer is capped at 8 KiB to bound stack usage. A sampleBytes of zero or less makes
        // stackalloc fail or read nothing.
        Span<byte> buf = stackalloc byte[Math.Min(sampleBytes, 8192)];
        // A single Read may return fewer bytes than requested. Only the bytes actually read are
        // scored.
        var read = fs.Read(buf);
        return Compute(buf[..read]);
    }
}
