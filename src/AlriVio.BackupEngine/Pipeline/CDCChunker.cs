using System.Runtime.CompilerServices;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// Content-defined chunking with a gear rolling hash: a cut falls where the top bits of the hash
/// are zero, so an insert early in a file moves only the blocks around it. Block sizes stay
/// between the profile's minimum and maximum and average near its AvgChunkSize.
/// </summary>
public sealed class CDCChunker
{
    private static readonly ulong[] Gear = BuildGear();
    private readonly int _min;
    private readonly int _max;
    private readonly int _shift;

    public CDCChunker(ContentProfile profile)
    {
        _min = profile.MinChunkSize;
        _max = profile.MaxChunkSize;
        // A cut is expected every 2^bits bytes past the minimum.
        var bits = (int)Math.Round(Math.Log2(Math.Max(2, profile.AvgChunkSize - profile.MinChunkSize)));
        _shift = 64 - bits;
    }

    /// <summary>Splits the stream into blocks in file order; an empty stream gives none.</summary>
    public async IAsyncEnumerable<BlockData> ChunkAsync(Stream input, string sourcePath,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var buf = new byte[_max];
        var len = 0;
        var eof = false;
        while (true)
        {
            while (!eof && len < _max)
            {
                var n = await input.ReadAsync(buf.AsMemory(len), ct);
                if (n == 0) eof = true; else len += n;
            }
            if (len == 0) yield break;

            var cut = FindCut(buf.AsSpan(0, len));
            yield return BlockData.FromPlaintext(buf.AsSpan(0, cut).ToArray(), sourcePath);
            Buffer.BlockCopy(buf, cut, buf, 0, len - cut);
            len -= cut;
        }
    }

    private int FindCut(ReadOnlySpan<byte> data)
    {
        if (data.Length <= _min) return data.Length;
        ulong h = 0;
        for (var i = _min; i < data.Length; i++)
        {
            h = (h << 1) + Gear[data[i]];
            if ((h >> _shift) == 0) return i + 1;
        }
        return data.Length;
    }

    // Fixed table (splitmix64 from a constant seed), so the same content always cuts the same way.
    private static ulong[] BuildGear()
    {
        var table = new ulong[256];
        var s = 0x2545F4914F6CDD1DUL;
        for (var i = 0; i < table.Length; i++)
        {
            var z = s += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            table[i] = z ^ (z >> 31);
        }
        return table;
    }
}
