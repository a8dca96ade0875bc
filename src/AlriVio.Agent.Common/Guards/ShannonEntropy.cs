namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Shannon entropy calculator for file content verification.
/// Encrypted files approach 8.0 entropy (theoretical max for uniform byte distribution).
/// Compressed files typically ~7.2-7.5.
/// </summary>
public static class ShannonEntropy
{
    /// <summary>Detection threshold: only count files where entropy > 7.5.</summary>
    public const double EncryptedThreshold = 7.5;

    /// <summary>Calculate the Shannon entropy (bits per byte) of a byte array.</summary>
    public static double Calculate(byte[] data)
    {
        // An empty input returns 0, which is the same value as data made of a single repeated
        // byte.
        if (data.Length == 0) return 0;

        Span<int> counts = stackalloc int[256];
        foreach (byte b in data)
        {
            // Index by byte value; 256 counters cover every possible byte.
            counts[b]++;
        }

        double entropy = 0;
        double length = data.Length;
        for (int i = 0; i < 256; i++)
        {
            if (counts[i] > 0)
            {
                double p = counts[i] / length;
                // The result is bits per byte in the range 0..8. For example, two byte values each
                // at p=0.5 give exactly 1.0.
                entropy -= p * Math.Log2(p);
            }
        }

        return entropy;
    }

    /// <summary>Calculate the Shannon entropy of the first N bytes of a file.</summary>
    public static double CalculateFromFile(string filePath, int sampleSize = 4096)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is capped at the file length, so an empty file gets a zero-length buffer
            // and returns 0 below.
            byte[] buffer = new byte[Math.Min((long)sampleSize, fs.Length)];
            int read = fs.Read(buffer, 0, buffer.Length);
            if (read == 0) return 0;
            if (read < buffer.Length) Array.Resize(ref buffer, read);
            return Calculate(buffer);
        }
        catch
        {
            // -1 marks a file that could not be read, such as a missing or locked file, as
            // distinct from a real 0.
            return -1;
        }
    }
}
