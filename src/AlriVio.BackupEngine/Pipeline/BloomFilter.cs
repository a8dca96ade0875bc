using System.Numerics;
using System.Text;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// Bloom filter over block hashes. Add and MayContain may run on several threads at once; bits are
/// set with Interlocked.Or.
/// </summary>
public sealed class BloomFilter
{
    private readonly int _hashCount;
    private long[] _bits;

    public BloomFilter(int sizeBytes, int hashCount)
    {
        _hashCount = hashCount;
        _bits = new long[Math.Max(1, sizeBytes / 8)];
    }

    public int SizeBytes => Volatile.Read(ref _bits).Length * 8;

    /// <summary>(set bits / all bits) ^ hashCount.</summary>
    public double EstimatedFalsePositiveRate
    {
        get
        {
            var bits = Volatile.Read(ref _bits);
            long set = 0;
            foreach (var word in bits) set += BitOperations.PopCount((ulong)word);
            return Math.Pow((double)set / (bits.Length * 64L), _hashCount);
        }
    }

    public void Add(string item)
    {
        var bits = Volatile.Read(ref _bits);
        var (h1, h2) = Hashes(item);
        var m = (ulong)bits.Length * 64;
        for (var i = 0; i < _hashCount; i++)
        {
            var bit = (h1 + (ulong)i * h2) % m;
            Interlocked.Or(ref bits[bit >> 6], 1L << (int)(bit & 63));
        }
    }

    public bool MayContain(string item)
    {
        var bits = Volatile.Read(ref _bits);
        var (h1, h2) = Hashes(item);
        var m = (ulong)bits.Length * 64;
        for (var i = 0; i < _hashCount; i++)
        {
            var bit = (h1 + (ulong)i * h2) % m;
            if ((Volatile.Read(ref bits[bit >> 6]) & (1L << (int)(bit & 63))) == 0) return false;
        }
        return true;
    }

    /// <summary>Replaces the filter with an empty one of the new size; the caller re-adds.</summary>
    public void Resize(int newSizeBytes) => Volatile.Write(ref _bits, new long[Math.Max(1, newSizeBytes / 8)]);

    public void Clear() => Volatile.Write(ref _bits, new long[_bits.Length]);

    // Double hashing: FNV-1a 64 and a splitmix64 finaliser of it (made odd so steps never repeat early).
    private static (ulong, ulong) Hashes(string item)
    {
        var h = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(item)) h = (h ^ b) * 1099511628211UL;
        var z = h + 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return (h, (z ^ (z >> 31)) | 1);
    }
}
