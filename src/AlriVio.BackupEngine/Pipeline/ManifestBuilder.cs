using System.Collections.Concurrent;
using System.Security.Cryptography;
using AlriVio.BackupEngine.Models;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// Thread-safe manifest builder. Collects file metadata during scanning and
/// block hashes during processing, then produces the final manifest.
/// </summary>
public sealed class ManifestBuilder
{
    private readonly Logger _log = Logger.Instance;
    /// <summary>
    /// Paths are matched case-insensitively, so two scanned paths differing only in case share one
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManifestEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored and only the key matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _compressedHashes = new(StringComparer.Ordinal);

    private int _blocksRecorded;
    private int _blocksUnknownPath;
    /// <summary>
    /// Set only by SeedFromPreviousManifest; it switches SeedFiles into merge mode and turns on
    /// stale-entry removal.
    /// </summary>
    private bool _seededFromPrevious;

    public int BlocksRecorded => _blocksRecorded;
    public int BlocksUnknownPath => _blocksUnknownPath;

    /// <summary>
    /// Seed the builder with entries from a previous manifest. For subsequent
    /// backups, files that are unchanged (same size + mtime) retain their block
    /// hashes, then only changed files get re-chunked.
    /// </summary>
    public void SeedFromPreviousManifest(ManifestModel? previous)
    {
        // A null manifest or a null entry list leaves the builder unseeded, so every scanned file
        // is then treated as new.
        if (previous?.Entries == null) return;

        foreach (var prev in previous.Entries)
        {
            // Block lists are copied so that appending hashes for this job cannot alter the
            // previous manifest's lists.
            var clone = new ManifestEntry
            {
                Path = prev.Path,
                Size = prev.Size,
                Modified = prev.Modified,
                Attributes = prev.Attributes,
                Acl = prev.Acl,
                Blocks = new List<string>(prev.Blocks), // copy
                Ads = prev.Ads?.Select(a => new ManifestAds
                {
                    Name = a.Name,
                    Blocks = new List<string>(a.Blocks)
                }).ToList(),
                Sparse = prev.Sparse,
                Efs = prev.Efs,
                Status = prev.Status,
                HashFull = prev.HashFull
            };
            // A later duplicate path (ignoring case) overwrites the earlier one.
            _entries[prev.Path] = clone;
        }
        _seededFromPrevious = true;
        _log.Agent($"[ManifestBuilder] Seeded {_entries.Count} entries from previous manifest {previous.JobId}");
    }

    /// <summary>
    /// Pre-populate with file metadata from the scanner (before processing starts).
    /// Merges with any seeded entries — only updates if the file metadata changed.
    /// When seeded from a previous manifest, also removes entries for files that no
    /// longer exist on the source (deleted in live since last backup).
    /// </summary>
    public void SeedFiles(IReadOnlyList<ScannedFile> files)
    {
        // Track which paths we saw in this scan for deletion detection
        HashSet<string>? seenPaths = _seededFromPrevious ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : null;

        foreach (var f in files)
        {
            // Every scanned path is recorded, changed or not, so only files missing from this scan
            // are dropped later.
            seenPaths?.Add(f.FullPath);

            if (_seededFromPrevious && _entries.TryGetValue(f.FullPath, out var existing))
            {
                // File was in previous manifest — update if changed
                var modStr = f.ModifiedUtc.ToString("O");
                // Modified is compared as the round-trip "O" string, so the previous manifest must
                // hold exactly the same format; any formatting difference counts as a change and
                // forces a re-chunk.
                if (existing.Size != f.Size || existing.Modified != modStr)
                {
                    // Changed — reset blocks so chunker re-processes
                    existing.Size = f.Size;
                    existing.Modified = modStr;
                    // Stored as uppercase hex; for example, attributes 0x20 become "20".
                    existing.Attributes = ((int)f.Attributes).ToString("X");
                    existing.Acl = f.AclSddl;
                    existing.Sparse = f.IsSparse;
                    existing.Efs = f.IsEfs;
                    existing.Status = f.Status;
                    // Clearing the blocks makes the file be re-chunked from scratch, so old and
                    // new hashes never mix in one list.
                    existing.Blocks = new List<string>();
                    existing.HashFull = null;
                    // Existing ADS entries are replaced by the current stream names with empty
                    // block lists.
                    existing.Ads = f.AlternateDataStreams.Count > 0
                        ? f.AlternateDataStreams.Select(a => new ManifestAds { Name = a.Name, Blocks = new List<string>() }).ToList()
                        : null;
                }
                // If unchanged, keep existing blocks — file can skip re-chunking
            }
            else
            {
                // New file not in previous manifest
                var adsEntries = f.AlternateDataStreams.Count > 0
                    ? f.AlternateDataStreams.Select(a => new ManifestAds
                    {
                        Name = a.Name,
                        Blocks = new List<string>()
                    }).ToList()
                    : null;

                // Without a previous seed every file lands here, and a repeated path simply
                // replaces the earlier entry.
                _entries[f.FullPath] = new ManifestEntry
                {
                    Path = f.FullPath,
                    Size = f.Size,
                    Modified = f.ModifiedUtc.ToString("O"),
                    Attributes = ((int)f.Attributes).ToString("X"),
                    Acl = f.AclSddl,
                    Blocks = new List<string>(),
                    Ads = adsEntries,
                    Sparse = f.IsSparse,
                    Efs = f.IsEfs,
                    Status = f.Status
                };
            }
        }

        // Remove entries for files that no longer exist on source (deleted in live)
        if (_seededFromPrevious && seenPaths != null)
        {
            // The keys are materialised first so entries can be removed while the stale list is
            // walked.
            var staleRemoved = _entries.Keys.Where(p => !seenPaths.Contains(p)).ToList();
            foreach (var stale in staleRemoved)
                _entries.TryRemove(stale, out _);
        }

        _log.Agent($"[ManifestBuilder] Seeded {_entries.Count} entries");
    }

    /// <summary>Thread-safe: called by pipeline stages. Parses ADS sub-path if present.</summary>
    public void RecordBlock(BlockData block)
    {
        // Every call is counted, including blocks that are later rejected for an unknown path.
        System.Threading.Interlocked.Increment(ref _blocksRecorded);
        var (filePath, adsName) = ParseSourcePath(block.SourcePath);
        // Blocks for paths that SeedFiles never added are counted and dropped, so files must be
        // seeded before processing starts.
        if (filePath == null || !_entries.TryGetValue(filePath, out var entry))
        {
            System.Threading.Interlocked.Increment(ref _blocksUnknownPath);
            return;
        }

        // The main stream and each ADS keep separate block lists, and each list is locked on its
        // own, so parallel workers can append to different streams at once.
        if (adsName == null)
        {
            // Blocks are appended in the order calls arrive, so the list order follows the order
            // in which RecordBlock is called.
            lock (entry.Blocks)
                entry.Blocks.Add(block.Hash);
        }
        else if (entry.Ads != null)
        {
            // Names match case-sensitively and include the leading ':' that ParseSourcePath keeps.
            var adsEntry = entry.Ads.FirstOrDefault(a => a.Name == adsName);
            if (adsEntry != null)
            {
                lock (adsEntry.Blocks)
                    adsEntry.Blocks.Add(block.Hash);
            }
            else
            {
                // A block for a known file but an unlisted stream is dropped. When the entry has
                // no ADS at all, the block is dropped without being counted.
                System.Threading.Interlocked.Increment(ref _blocksUnknownPath);
            }
        }
    }

    /// <summary>
    /// Splits a source path into file path and optional ADS name.
    /// "C:\file.txt" → ("C:\file.txt", null)
    /// "C:\file.txt:secret.txt" → ("C:\file.txt", ":secret.txt")
    /// Handles ADS on directories too: "C:\folder:hidden"
    /// </summary>
    internal static (string? filePath, string? adsName) ParseSourcePath(string? sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath))
            return (null, null);

        // ADS format: {path}:{streamName}
        // Find the first ':' that is NOT the drive letter separator
        var colonIdx = sourcePath.IndexOf(':');
        // A path with no colon, such as a UNC or relative path, has no stream part.
        if (colonIdx < 0)
            return (sourcePath, null);

        // Look for second ':' after the drive letter
        var adsColonIdx = sourcePath.IndexOf(':', colonIdx + 1);
        // A single colon is taken to be the drive letter, so "C:\dir" has no stream.
        if (adsColonIdx < 0)
            return (sourcePath, null);

        // The split is made at the second colon; for example, "C:\a:s:$DATA" gives ("C:\a",
        // ":s:$DATA").
        var filePath = sourcePath[..adsColonIdx];
        // ADS name keeps its leading separator
        var adsName = sourcePath[adsColonIdx..];
        return (filePath, adsName);
    }

    /// <summary>Set a file's full hash (called from dedup worker).</summary>
    public void SetFileHash(string filePath, string hashHex)
    {
        // Empty inputs are ignored, and unknown paths are skipped without any error.
        if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(hashHex)) return;
        if (_entries.TryGetValue(filePath, out var entry))
            entry.HashFull = hashHex;
    }

    /// <summary>Mark a block hash as compressed (called from dedup worker when compression was applied).</summary>
    public void MarkCompressed(string blockHash)
    {
        if (string.IsNullOrEmpty(blockHash)) return;
        // A repeated hash is a no-op, so the set keeps each hash once.
        _compressedHashes.TryAdd(blockHash, 0);
    }

    /// <summary>Build the final manifest model.</summary>
    public ManifestModel Build(
        string jobId,
        string jobType,
        string backupType,
        string? parentJobId,
        string encryptionMode,
        string? encryptionKeyId,
        bool compressionEnabled,
        ManifestStats stats,
        string? usnJournalId,
        long? usnLastUsn)
    {
        // Entries and compressed hashes are sorted so that the same state always produces the same
        // ordering in the manifest.
        return new ManifestModel
        {
            Version = 2,
            JobId = jobId,
            JobType = jobType,
            BackupType = backupType,
            Timestamp = DateTime.UtcNow.ToString("O"),
            ParentJobId = parentJobId,
            Device = new ManifestDevice
            {
                Hostname = Environment.MachineName,
                Os = $"Windows {Environment.OSVersion.Version}"
            },
            Stats = stats,
            Entries = _entries.Values.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList(),
            Encryption = new ManifestEncryption
            {
                Mode = encryptionMode,
                KeyId = encryptionKeyId,
                Algorithm = "AES-256-GCM"
            },
            Compression = new ManifestCompression
            {
                Algorithm = compressionEnabled ? "brotli" : "none",
                Level = compressionEnabled ? 4 : 0,
                CompressedHashes = compressionEnabled && !_compressedHashes.IsEmpty
                    ? _compressedHashes.Keys.OrderBy(h => h, StringComparer.Ordinal).ToList()
                    : null
            },
            UsnJournalId = usnJournalId,
            UsnLastUsn = usnLastUsn
        };
    }
}
