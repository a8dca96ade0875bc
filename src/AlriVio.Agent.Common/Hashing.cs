namespace AlriVio.Agent.Common;

/// <summary>
/// Shared hashing helpers.
/// </summary>
internal static class Hashing
{
    /// <summary>
    /// Stable 31-multiplier hash of a C# string. Same input → same result,
    /// independent of process.
    /// </summary>
    internal static int StableHash(string s)
    {
        int h = 17;
        // Overflow wraps silently in the default unchecked context. Example: "a" gives 17×31+97 =
        // 624. An empty string returns 17.
        foreach (var c in s) h = h * 31 + c;
        return h;
    }
}
