using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlriVio.Agent.Common.Guards;

/// <summary>Role of a canary target within its planting location.</summary>
public enum CanaryKind { Scatter, Decoy }

public sealed record CanaryTarget(string Path, string Extension,
                                   CanaryKind Kind, bool IsFolderAnchor);
                                   

/// <summary>
/// Computes an agent's canary plan — pure planning, nothing is written.
///
/// Every location gets one of two kinds of target:
///   * Scatter — single files placed in the document-richest subdirectories
///     of a profile's Documents folder, cycling through the target extensions.
///   * Decoy — a business-looking decoy FOLDER anchored under a drive root or
///     a profile's Documents folder, seeded with one file per target extension.
///
/// All names are derived deterministically from the agent ID with HMAC-SHA256,
/// so the same agent ID always yields the same plan. Every file name embeds a
/// derived Q1-Q4 quarter and a 2021-2025 year.
/// </summary>
public static class CanaryNameGenerator
{
    /// <summary>Overall cap across all trees, scatter and decoy combined.</summary>
    private const int MaxCanaries = 20;

    /// <summary>Cap on scatter files planted per user profile.</summary>
    private const int MaxScatterPerProfile = 5;
    
    /// <summary>
    /// Enumerate regular human user-profile directories from the ProfileList registry.
    /// </summary>
    public static List<string> EnumerateUserProfiles()
    {
        var profiles = new List<string>();
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (key == null) return profiles;
            foreach (var sid in key.GetSubKeyNames())
            {
                // Only domain or local account SIDs count; well-known ones such as S-1-5-18 are
                // skipped.
                if (!sid.StartsWith("S-1-5-21-")) continue; // regular users only (not service accounts)
                using var psk = key.OpenSubKey(sid);
                var img = psk?.GetValue("ProfileImagePath")?.ToString();
                // Profiles whose directory is missing on this host are left out. Any registry
                // failure returns whatever was collected up to that point.
                if (!string.IsNullOrEmpty(img) && Directory.Exists(img))
                    profiles.Add(img);
            }
        }
        catch { }
        return profiles;
    }

    /// <summary>
    /// Derive a deterministic HMAC key from the agent ID.
    /// </summary>
    public static byte[] DeriveHmacKey(string agentId)
    {
        return HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(agentId),
            Encoding.UTF8.GetBytes("canary-ads-key"));
    }

    /// <summary>
    /// Derive the year and quarter embedded in file names deterministically
    /// from the agent ID. Year from HMAC byte 0, quarter from byte 1.
    /// </summary>
    public static (int Year, int Quarter) DeriveYearQuarter(string agentId)
    {
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes("canary-period-seed"),
            Encoding.UTF8.GetBytes(agentId));
        // The byte ranges over 0-255 and 256 is not a multiple of 5, so the early years come up
        // slightly more often; for example byte 7 gives 2021 + 2 = 2023.
        int year = 2021 + (hash[0] % 5);       // 2021-2025 inclusive (5 years, not 4)
        int quarter = (hash[1] % 4) + 1;       // Q1-Q4
        return (year, quarter);
    }

    /// <summary>
    /// Derive the ADS stream name deterministically.
    /// </summary>
    public static string DeriveAdsStreamName(byte[] hmacKey)
    {
        // The stream name starts with ':' so it can be appended straight to a file path as an NTFS
        // alternate data stream.
        var hash = HMACSHA256.HashData(hmacKey, Encoding.UTF8.GetBytes("canary-ads-stream"));
        // 6 bytes -> 12 hex chars
        return ":" + Convert.ToHexString(hash[..6]).ToLowerInvariant();
    }

    /// <summary>
    /// Derive a deterministic index into a name pool (prefix or base).
    /// </summary>
    public static int DerivePrefixIndex(string agentId, string salt, int prefixCount)
    {
        var hash = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("canary-prefix-seed"),
            Encoding.UTF8.GetBytes(agentId + salt));
        // prefixCount must be positive, or the modulo throws. Salting with agentId + salt lets the
        // same agent pick different pool entries per location and role.
        return hash[0] % prefixCount;
    }

    /// <summary>
    /// Build the plan for one agent: what to plant, and where. Nothing is
    /// written; the optional seams decide only whether a candidate exists on
    /// this host and default to the real filesystem.
    /// </summary>
    public static List<CanaryTarget> BuildTargets(string agentId,
        IReadOnlyList<string> profiles, IReadOnlyList<string> drives,
        Func<string, bool>? dirExists = null,
        Func<string, IReadOnlyList<string>>? listSubdirs = null,
        Func<string, int>? countDocs = null)
    {
        dirExists ??= Directory.Exists;
        listSubdirs ??= DefaultListSubdirs;
        countDocs ??= DefaultCountDocs;
        var targets = new List<CanaryTarget>();
        int canaryCount = 0;

        // Drives are planned before profiles, so under the cap of 20, drive decoys take priority
        // over Documents decoys and scatter files.
        foreach (var drive in drives)
            AddDecoyLocation(drive, "drive:" + drive);

        foreach (var prof in profiles)
        {
            string documents = Path.Combine(prof, "Documents");
            if (!dirExists(documents)) continue;  // this Windows install has no such tree
            AddDecoyLocation(documents, "docs:" + prof);

            // Only subdirectories holding at least one document qualify; ties on count fall back
            // to a case-insensitive name order, so the plan is repeatable for the same directory
            // state.
            var scatterDirs = listSubdirs(documents)
                .Select(d => (Dir: d, Docs: countDocs(d)))
                .Where(x => x.Docs > 0)
                .OrderByDescending(x => x.Docs)
                .ThenBy(x => x.Dir, StringComparer.OrdinalIgnoreCase)
                .Take(MaxScatterPerProfile)
                .Select(x => x.Dir);
            int paired = 0;
            foreach (var sub in scatterDirs)
            {
                // The overall cap can cut a profile's scatter list short; decoys for later
                // profiles are still checked against the same running count.
                if (canaryCount >= MaxCanaries) break;
                // paired restarts for each profile, so every profile's richest subdirectory gets
                // .xlsx, the next .docx, then .pdf, and then the cycle repeats.
                var ext = ExtCycle[paired % ExtCycle.Length];
                string name = FileNameFor(agentId, "scatter:" + sub, ext);
                targets.Add(new CanaryTarget(Path.Combine(sub, name), ext, CanaryKind.Scatter, false));
                canaryCount++; paired++;
            }
        }

        void AddDecoyLocation(string parent, string salt)
        {
            // Each decoy location adds exactly three files, one per ExtCycle entry, so the
            // location is skipped whole rather than planted partly; the count goes up by three
            // while the folder entry itself is not counted.
            if (canaryCount + 3 > MaxCanaries) return;
            string p = DecoyFolderPrefixes[DerivePrefixIndex(agentId, salt + ":fp", DecoyFolderPrefixes.Length)];
            string b = DecoyFolderBases[DerivePrefixIndex(agentId, salt + ":fb", DecoyFolderBases.Length)];
            string suffix = Suffix(agentId, salt + ":fs");
            string folder = Path.Combine(parent, p + b + "_" + suffix);
            targets.Add(new CanaryTarget(folder, string.Empty, CanaryKind.Decoy, true));
            foreach (var ext in ExtCycle)
            {
                // The salt is the location salt plus the extension, so the three files in one
                // decoy folder get separate names, and they differ from the folder's own
                // ":fp"/":fb"/":fs" derivations.
                string name = FileNameFor(agentId, salt + ext, ext);
                targets.Add(new CanaryTarget(Path.Combine(folder, name), ext, CanaryKind.Decoy, false));
                canaryCount++;
            }
        }

        return targets;
    }

    private static string Suffix(string agentId, string salt)
    {
        var hash = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("canary-suffix-seed"),
            Encoding.UTF8.GetBytes(agentId + salt));
        // 4 bytes give 8 uppercase hex characters, for example "_3FA09C1B" at the end of a folder
        // name.
        return Convert.ToHexString(hash[..4]).ToUpperInvariant();
    }

    private static string FileNameFor(string agentId, string salt, string ext)
    {
        var (year, quarter) = DeriveYearQuarter(agentId);
        int prefixFile = DerivePrefixIndex(agentId, salt, DecoyFolderPrefixes.Length);
        int baseFile = DerivePrefixIndex(agentId, salt + ":b", DecoyFolderBases.Length);
        string suffix = Suffix(agentId, salt + ":s");
        // Example: "_0Audit_Intern_Q3_2023_3FA09C1B.xlsx". Year and quarter depend only on the
        // agent, so every file of one agent shares them.
        return $"{DecoyFolderPrefixes[prefixFile]}{DecoyFolderBases[baseFile]}_Q{quarter}_{year}_{suffix}{ext}";
    }
    
    private static readonly string[] DecoyFolderPrefixes = { "!", "_0", "_1" };
    private static readonly string[] DecoyFolderBases = {
        "Arhiva_Financiara", "Audit_Intern", "Contracte_Arhiva", "Rapoarte_Anuale",
        "Documente_Fiscale", "Situatii_Bancare", "Bugete_Anuale", "Facturi_Furnizori",
        "Salarizare_HR", "Inventar_Mijloace", "Dosare_Clienti", "Bilant_Contabil",
        "Note_Interne", "Corespondenta_Oficiala",
    };
    
    /// <summary>
    /// Default subdirectory listing — one shallow level, silently empty on any
    /// access denial.
    /// </summary>
    private static IReadOnlyList<string> DefaultListSubdirs(string parent)
    {
        try { return Directory.GetDirectories(parent); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Default document count — one shallow directory listing (no recursion),
    /// capped at 50.
    /// </summary>
    private static int DefaultCountDocs(string dir)
    {
        try
        {
            int count = 0;
            foreach (var file in Directory.EnumerateFiles(dir))
                if (DocExtensions.Contains(Path.GetExtension(file)) && ++count >= 50) break;
            return count;
        }
        catch { return 0; }
    }
    
    /// <summary>
    /// Target extensions, cycled per location.
    /// </summary>
    private static readonly string[] ExtCycle = { ".xlsx", ".docx", ".pdf" };

    private static readonly HashSet<string> DocExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".doc", ".xlsx", ".xls", ".pdf", ".txt", ".csv", ".pptx", ".ppt", ".jpg", ".jpeg", ".png", ".zip", ".rtf", ".odt",
    };

    
}
