using System.Text;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Detects ransom note content in dropped files.
/// Only checks .txt, .html, .htm, .hta files (first 2KB).
/// Returns a score boost of 2 (weak indicators) or 3 (definitive).
/// </summary>
public static class RansomNoteDetector
{
    private static readonly HashSet<string> ValidExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".html", ".htm", ".hta"
    };

    // Tier 1: definitive ransom note patterns (score 3)
    private static readonly string[] Tier1 =
    {
        "your files have been encrypted",
        "bitcoin wallet",
        "decrypt your files",
        "ransom",
        "pay to recover"
    };

    // Tier 2: strong indicators (need 2+ for score 3)
    private static readonly string[] Tier2 =
    {
        "encrypted",
        "bitcoin",
        "wallet",
        "tor browser",
        "decrypt",
        "private key"
    };

    // Tier 3: weak (score 2, need 3+)
    private static readonly string[] Tier3 =
    {
        "locked",
        "pay",
        "deadline",
        "recover"
    };

    /// <summary>
    /// Analyze a file for ransom note content.
    /// Returns score boost (0 = not a ransom note, 2-3 = detected).
    /// </summary>
    public static int Analyze(string filePath)
    {
        // The extension is matched case-insensitively. Files with no extension get an empty string
        // and return 0.
        var ext = Path.GetExtension(filePath);
        if (!ValidExtensions.Contains(ext)) return 0;

        try
        {
            // Read first 2KB as raw bytes, then decode as UTF-8
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads at most 2048 bytes. A multibyte UTF-8 character cut at the end decodes to a
            // replacement character, which does not affect the ASCII patterns.
            var buffer = new byte[Math.Min(2048, fs.Length)];
            var bytesRead = fs.Read(buffer, 0, buffer.Length);
            // An empty file is never treated as a note.
            if (bytesRead == 0) return 0;

            var content = Encoding.UTF8.GetString(buffer, 0, bytesRead);

            // Check Tier 1 — any match = score 3
            foreach (var pattern in Tier1)
            {
                // Tier 1 short-circuits. A single phrase such as "ransom" is enough for 3 and
                // skips the other tiers.
                if (content.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                    return 3;
            }

            // Check Tier 2 — count matches, need 2+ for score 3
            var tier2Hits = 0;
            foreach (var pattern in Tier2)
            {
                if (content.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                    tier2Hits++;
            }
            // Example: a file containing "bitcoin" and "tor browser" has 2 Tier 2 hits and scores
            // 3.
            if (tier2Hits >= 2) return 3;

            // Check Tier 3 — need 3+ for score 2
            var tier3Hits = 0;
            foreach (var pattern in Tier3)
            {
                if (content.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                    tier3Hits++;
            }
            // Example: "locked", "pay" and "deadline" together give 3 Tier 3 hits and score 2. Two
            // weak words give 0.
            if (tier3Hits >= 3) return 2;

            return 0;
        }
        catch
        {
            // Every read error, not only a sharing violation, yields 0. A note that cannot be read
            // is therefore never scored.
            return 0; // file locked by another process, skip
        }
    }
}
