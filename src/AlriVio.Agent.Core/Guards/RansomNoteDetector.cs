using System;
using System.Collections.Generic;
using System.IO;

namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// Heuristic detection of "this looks like a ransom note": a well-known
/// extension list plus a list of name fragments that ransom notes and
/// encrypted files commonly carry.
///
/// <para>
/// This is one of the two file-name signatures in the design.
/// Cheap detection on un-encrypted-but-unmistakable-by-name files;
/// the entropy check catches what the name doesn't.
/// </para>
/// </summary>
public sealed class RansomNoteDetector
{
    // Extensions commonly appended by known ransomware families.
    private static readonly HashSet<string> SuspiciousExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locky", ".crypt", ".crypted", ".encrypted", ".enc", ".encr",
        ".cerber", ".zepto", ".odin", ".aesir", ".thor", ".loki",
        ".wallet", ".paymrss", ".onion", ".[lockbit]", ".lockbit", ".djvu",
        ".cuba", ".conti", ".ryuk", ".ragnarok", ".phoenix",
        ".readme", ".HOW_TO_DECRYPT.txt", ".RECOVER_FILES.txt",
    };

    // Name fragments typical of ransom notes — the fallback when the
    // extension is novel.
    private static readonly HashSet<string> SuspiciousNameSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "HOW_TO_DECRYPT", "RECOVER_INSTRUCTIONS", "READ_TO_DECRYPT", "ALL_FILES_ENCRYPTED",
        "RANSOM_NOTE",
    };

    public bool IsSuspiciousName(string path)
    {
        // Only the file name is examined, so a folder name containing a fragment never matches.
        var name = Path.GetFileName(path);
        // The extension runs from the last dot onward, and matching is case-insensitive.
        var ext = Path.GetExtension(name);
        if (!string.IsNullOrEmpty(ext) && SuspiciousExtensions.Contains(ext))
            return true;
        // Entries spanning more than one dot are matched against the end of the name.
        foreach (var multi in SuspiciousExtensions)
            if (name.EndsWith(multi, StringComparison.OrdinalIgnoreCase))
                return true;
        foreach (var suffix in SuspiciousNameSuffixes)
        {
            // Fragments match anywhere in the name, not only at its end, e.g.
            // "old_RANSOM_NOTE_copy.txt".
            if (name.Contains(suffix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Entropy backstop: samples the first 4KB of the file and reports
    /// whether its Shannon entropy reaches <paramref name="threshold"/>.
    /// Any read failure counts as not high-entropy.
    /// </summary>
    public bool IsHighEntropy(string path, double threshold = EntropyAlarmThreshold)
    {
        try
        {
            // A value equal to the threshold counts as high; entropy per byte is at most 8 bits.
            // The const and the default argument are compiled into callers, so a new value needs
            // callers rebuilt.
            return ShannonEntropy.Sample(path, 4096) >= threshold;
        }
        catch { return false; }
    }

    /// <summary>
    /// Threshold used by the entropy backstop — Shannon entropy on the
    /// first 4KB of a file, in bits per byte. Plain text sits well below
    /// it; ciphertext sits above it.
    /// </summary>
    public const double EntropyAlarmThreshold = 7.6;
}
