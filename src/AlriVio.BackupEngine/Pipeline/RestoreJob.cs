using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Storage;

namespace AlriVio.BackupEngine.Pipeline
{
    /// <summary>
    /// Restore job pipeline: downloads manifest + blocks from storage,
    /// recreates files preserving ACLs/ADS/attributes, reports progress via pipe.
    /// Does NOT touch VSS or the backup pipeline.
    /// </summary>
    public sealed class RestoreJob : IAsyncDisposable
    {
        /// <summary>
        /// The restore pipeline for one job. Counters are updated with Interlocked and _failedFiles
        /// under its own lock, because up to three entries are restored concurrently.
        /// </summary>
        private readonly RestoreJobDefinition _job;
        private readonly IStorageAdapter _storage;
        private readonly Action<string, object> _sendPipeMessage;
        private readonly CancellationToken _ct;
        private readonly Logger _log = Logger.Instance;

        private long _bytesRestored;
        private int _filesRestored;
        private int _filesTotal;
        private int _filesFailed;
        private DateTime _startedAt;
        /// <summary>
        /// Stays null when the manifest carries no wrapped key or unwrapping fails. Block
        /// decryption then uses the manifest key.
        /// </summary>
        private string? _blockKeyBase64; // blockKey unwrapped from manifest header

        // ── V2 crypto constants ──
        private const int IvLen = 12;
        private const int TagLen = 16;
        /// <summary>
        /// Blob layout is nonce (12) then tag (16) then ciphertext, so HeaderLen = IvLen + TagLen =
        /// 28.
        /// </summary>
        private const int HeaderLen = 28;
        /// <summary>
        /// Read from the manifest before any block is decrypted. Getting it wrong makes every block
        /// fail authentication.
        /// </summary>
        private bool _aadBound; // set when manifest says blocks were AAD-bound

        /// <summary>Manifest entry path → absolute destination path written by a flat restore.</summary>
        internal ConcurrentDictionary<string, string> FlatWrittenPaths { get; } = new();

        private readonly List<RestoreFileError> _failedFiles = new();

        private string _currentPhase = "initializing";
        /// <summary>
        /// Shared by file restore and deep verify, so at most three block downloads and decrypts
        /// run at once across all entries.
        /// </summary>
        private readonly SemaphoreSlim _downloadSemaphore;

        public RestoreJob(
            RestoreJobDefinition job,
            IStorageAdapter storage,
            Action<string, object> sendPipeMessage,
            CancellationToken ct)
        {
            _job = job;
            _storage = storage;
            _sendPipeMessage = sendPipeMessage;
            _ct = ct;
            _downloadSemaphore = new SemaphoreSlim(3, 3);
        }

        /// <summary>Exposes failure count for zero-match detection in the CLI restore path.</summary>
        internal int FilesFailed => _filesFailed;

        /// <summary>Main entry point.</summary>
        public async Task RunAsync()
        {
            _startedAt = DateTime.UtcNow;
            _log.Agent("[Restore] Starting restore job " + _job.RestoreJobId);

            try
            {
                // Phase 1: Download manifest
                _currentPhase = "downloading_manifests";
                ReportPhaseChange("downloading_manifests");
                var entries = await DownloadAndParseManifestAsync();

                // Filter by selected paths if specified
                if (_job.SelectedPaths is { Count: > 0 })
                {
                    entries = FilterBySelectedPaths(entries);
                    _log.Agent($"[Restore] Filtered to {entries.Count} entries matching {_job.SelectedPaths.Count} selected paths");
                }

                // Counted after filtering, so progress and ETA reflect only selected entries.
                _filesTotal = entries.Count;

                if (_job.VerifyOnly)
                {
                    // Verify-only never creates the target directory and sends VERIFY_RESULT
                    // instead of JOB_COMPLETE.
                    await RunDeepVerifyAsync(entries);
                    return;
                }

                // Phase 2: Prepare target directory
                var targetDir = _job.RestoreInPlace ? "" : PrepareTargetDirectory();

                // Phase 3: Download and restore each file
                _currentPhase = "restoring_files";
                ReportPhaseChange("restoring_files");
                await RestoreEntriesAsync(entries, targetDir);

                // Phase 4: Verify restored files (hash + size) before reporting success
                if (_job.VerifyChecksums)
                {
                    _currentPhase = "verifying";
                    ReportPhaseChange("verifying");
                    // Adds its own mismatches to _filesFailed, so a file that restored but hashes
                    // wrong still makes success false.
                    await VerifyRestoredFilesAsync(entries, targetDir);
                }

                // Report completion
                var durationSeconds = (int)(DateTime.UtcNow - _startedAt).TotalSeconds;
                _sendPipeMessage("JOB_COMPLETE", new
                {
                    restoreJobId = _job.RestoreJobId,
                    success = _filesFailed == 0,
                    bytesRestored = _bytesRestored,
                    filesRestored = _filesRestored,
                    filesFailed = _filesFailed,
                    failedFiles = _failedFiles,
                    durationSeconds
                });

                _log.Agent($"[Restore] Completed: {_filesRestored} files, {_bytesRestored} bytes, {_filesFailed} failed, {durationSeconds}s");
            }
            catch (OperationCanceledException)
            {
                // Reports the cancellation and then rethrows, so the caller still sees the
                // exception.
                _sendPipeMessage("JOB_CANCELLED", new { restoreJobId = _job.RestoreJobId, success = true, cancelledByUser = false });
                throw;
            }
            catch (Exception ex)
            {
                _log.Error($"[Restore] Fatal error: {ex.Message}");
                _sendPipeMessage("ERROR", new
                {
                    restoreJobId = _job.RestoreJobId,
                    error = "RESTORE_FAILED",
                    message = ex.Message,
                    stack = ex.StackTrace
                });
                throw;
            }
        }

        // ══════════════════════════════════════════════
        // Phase 1: Download & Parse Manifest
        // ══════════════════════════════════════════════

        private async Task<List<ManifestRestoreEntry>> DownloadAndParseManifestAsync()
        {
            _ct.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(_job.ManifestJobId))
                throw new InvalidOperationException("RestoreJobDefinition.ManifestJobId is required");

            _log.Agent($"[Restore] Downloading manifest {_job.ManifestJobId}");

            var payload = await _storage.DownloadManifestAsync(_job.ManifestJobId, _ct);
            // Without any key the payload is parsed as plain JSON. With a key, a wrong key throws
            // here through AES-GCM tag failure.
            var manifest = JsonSerializer.Deserialize<ManifestDocument>(
                HasManifestKey() ? DecryptManifest(payload) : payload);

            if (manifest is null)
                throw new InvalidOperationException($"Failed to parse manifest {_job.ManifestJobId}");

            // ── Unwrap blockKey from manifest header (V2 key hierarchy) ──
            // The manifest is encrypted with manifestKey and its Encryption.WrappedBlockKey
            // holds blockKey AES-GCM-wrapped under manifestKey.
            // Restore must unwrap blockKey BEFORE decrypting any blocks.
            _aadBound = manifest.Encryption?.AadBound ?? false;
            var wrappedHex = manifest.Encryption?.WrappedBlockKey;
            // Unwrapping must finish before the first DecryptBlock, because GetBlockKeyBase64
            // checks _blockKeyBase64 on each call.
            if (!string.IsNullOrEmpty(wrappedHex))
            {
                try
                {
                    var wrapped = Convert.FromHexString(wrappedHex);
                    var manifestKeyBase64 = GetManifestKeyBase64();
                    if (manifestKeyBase64 is not null)
                    {
                        // The wrapped key uses the same 28-byte nonce-and-tag header as blocks and
                        // no AAD.
                        var blockKey = DecryptAesGcmWithKey(wrapped, manifestKeyBase64);
                        _blockKeyBase64 = Convert.ToBase64String(blockKey);
                        _log.Agent($"[Restore] Unwrapped block key from manifest header (blockKeyId={manifest.Encryption?.BlockKeyId ?? "<null>"})");
                    }
                }
                catch (Exception ex)
                {
                    // Unwrap failed — fall back to manifest key for blocks (legacy flat mode).
                    _log.Error($"[Restore] Failed to unwrap block key from manifest header: {ex.Message}. Falling back to manifest key for blocks.");
                }
            }

            _log.Agent($"[Restore] Parsed manifest {_job.ManifestJobId}: {manifest.Entries.Count} entries");
            return manifest.Entries;
        }

        /// <summary>Returns true when any manifest key is configured (new preferred or deprecated legacy).</summary>
        private bool HasManifestKey() =>
            !string.IsNullOrEmpty(_job.ManifestEncryptionKey) || !string.IsNullOrEmpty(_job.EncryptionKey);

        /// <summary>
        /// Returns the key used to decrypt the manifest JSON itself.
        /// Prefers <see cref="RestoreJobDefinition.ManifestEncryptionKey"/>;
        /// falls back to <see cref="RestoreJobDefinition.EncryptionKey"/> for backward compat.
        /// </summary>
        private string? GetManifestKeyBase64()
        {
            if (string.IsNullOrEmpty(_job.ManifestEncryptionKey))
                return _job.EncryptionKey; // deprecated: same key for manifest + blocks
            return _job.ManifestEncryptionKey;
        }

        /// <summary>
        /// Returns the key used to decrypt data blocks.
        /// Prefers the unwrapped blockKey from the manifest header (V2 key hierarchy),
        /// falling back to GetManifestKeyBase64 for flat/legacy manifests.
        /// </summary>
        private string? GetBlockKeyBase64() => _blockKeyBase64 ?? GetManifestKeyBase64();

        /// <summary>
        /// Turns an absolute source path into one that Path.Combine keeps under the target, e.g.
        /// "\\?\C:\Users\a.txt" → "C\Users\a.txt" and "\\?\UNC\srv\share\x" → "srv\share\x" once
        /// leading separators are trimmed.
        /// </summary>
        private static string MakeRelativeRestorePath(string entryPath)
        {
            if (string.IsNullOrEmpty(entryPath)) return entryPath;

            // Strip Windows extended-length prefix so Path.Combine treats it as relative
            var cleaned = entryPath;
            if (cleaned.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                cleaned = @"\\" + cleaned[(@"\\?\UNC\".Length)..];
            else if (cleaned.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned[(@"\\?\".Length)..];

            cleaned = cleaned.TrimStart('\\', '/');
            if (cleaned.Length >= 2 && char.IsLetter(cleaned[0]) && cleaned[1] == ':')
                cleaned = cleaned[0] + cleaned[2..]; // "C:\Users" → "C\Users"

            return cleaned;
        }

        /// <summary>
        /// Path-traversal guard: resolves a candidate restore path and verifies it's
        /// still under the canonical target directory. Returns null if a malicious
        /// manifest entry would escape via ../ sequences or absolute paths.
        /// </summary>
        private static string? AssertWithinTarget(string candidatePath, string targetDirCanonical)
        {
            try
            {
                var resolved = Path.GetFullPath(candidatePath);
                // A separator is appended before comparing, so "D:\Restore2\x" does not pass as
                // inside "D:\Restore". The target root itself also fails this test.
                return resolved.StartsWith(targetDirCanonical.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? resolved
                    : null;
            }
            catch
            {
                return null; // malformed path — caller logs and skips
            }
        }

        private List<ManifestRestoreEntry> FilterBySelectedPaths(List<ManifestRestoreEntry> entries)
        {
            if (_job.SelectedPaths is null) return entries;
            return entries.Where(e =>
            {
                foreach (var sp in _job.SelectedPaths)
                {
                    // Trailing separators are trimmed, so a selected folder "C:\Data\" matches
                    // "C:\Data" and everything below it.
                    var entryNorm = e.Path.Replace('/', '\\').TrimEnd('\\');
                    var selectedNorm = sp.Replace('/', '\\').TrimEnd('\\');
                    if (string.Equals(entryNorm, selectedNorm, StringComparison.OrdinalIgnoreCase)) return true;
                    if (entryNorm.StartsWith(selectedNorm + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }).ToList();
        }

        // ══════════════════════════════════════════════
        // Phase 2: Prepare target directory
        // ══════════════════════════════════════════════

        private string PrepareTargetDirectory()
        {
            var target = _job.RestorePath;
            Directory.CreateDirectory(target);
            _log.Agent($"[Restore] Target directory: {target}");
            return target;
        }

        // ══════════════════════════════════════════════
        // Phase 3: Download & Restore Files
        // ══════════════════════════════════════════════

        private async Task RestoreEntriesAsync(List<ManifestRestoreEntry> entries, string targetDir)
        {
            var batch = new List<Task>();

            try
            {
                foreach (var entry in entries)
                {
                    _ct.ThrowIfCancellationRequested();

                    // Download batch with concurrency limit of 3
                    batch.Add(RestoreSingleEntryAsync(entry, targetDir));

                    // The loop waits for one task to finish before queuing another, so no more
                    // than three entries are in flight. The first failure to propagate here ends
                    // the loop.
                    if (batch.Count >= 3)
                    {
                        var completed = await Task.WhenAny(batch);
                        batch.Remove(completed);
                        // RestoreSingleEntryAsync catches its own errors, so this rethrows only
                        // cancellation or faults raised outside its try.
                        await completed; // propagate exceptions
                    }

                    // Progress update
                    ReportProgress();
                }
            }
            finally
            {
                // Wait for remaining in-flight downloads; swallow exceptions silently
                // because RestoreSingleEntryAsync already recorded them in _failedFiles.
                if (batch.Count > 0)
                {
                    try { await Task.WhenAll(batch); }
                    catch { /* handled per-entry */ }
                }
            }
        }

        private async Task RestoreSingleEntryAsync(ManifestRestoreEntry entry, string targetDir)
        {
            try
            {
                _ct.ThrowIfCancellationRequested();

                if (entry.Efs)
                {
                    // Skip EFS files (no keypack available for restore)
                    Interlocked.Increment(ref _filesFailed);
                    lock (_failedFiles)
                    {
                        _failedFiles.Add(new RestoreFileError { Path = entry.Path, Reason = "efs_restore_not_implemented" });
                    }
                    _log.Agent($"[Restore] Skipping EFS file (Phase 3): {entry.Path}");
                    return;
                }

                // Determine target path
                string targetPath;
                if (_job.RestoreInPlace)
                {
                    targetPath = entry.Path;
                }
                else if (_job.FlatRestore)
                {
                    // Flat restore: drop every file DIRECTLY under the destination ROOT (no
                    // subfolder structure recreated). Filename collisions get a numeric suffix
                    // appended so two picked files with the same base name don't overwrite each other.
                    var leafName = Path.GetFileName(MakeRelativeRestorePath(entry.Path));
                    // Covers entry paths with no file part, e.g. ones that end in a separator.
                    if (string.IsNullOrEmpty(leafName)) leafName = "restored_file";

                    var candidate = Path.Combine(targetDir, leafName);
                    // The check and the later FileMode.Create are not atomic. If all 9998 suffixes
                    // are taken, the plain name is overwritten.
                    if (File.Exists(candidate))
                    {
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(leafName);
                        var ext = Path.GetExtension(leafName);
                        for (var n = 1; n < 9999; n++)
                        {
                            var trialPath = Path.Combine(targetDir, $"{nameWithoutExt} ({n}){ext}");
                            if (!File.Exists(trialPath)) { candidate = trialPath; break; }
                        }
                    }

                    // Path-traversal guard still applies even though the leaf name shouldn't
                    // contain separators — defense-in-depth in case Path.GetFileName normalizes unexpectedly.
                    var canonicalTarget = Path.GetFullPath(targetDir);
                    var checkedFlat = AssertWithinTarget(candidate, canonicalTarget);
                    if (checkedFlat is null)
                    {
                        Interlocked.Increment(ref _filesFailed);
                        lock (_failedFiles)
                        {
                            _failedFiles.Add(new RestoreFileError { Path = entry.Path, Reason = "path_traversal_rejected" });
                        }
                        _log.Error($"[Restore] Rejected path-traversal entry (flat): {entry.Path}");
                        return;
                    }
                    targetPath = checkedFlat;
                    // Recorded before any bytes are written, so a failed write is still looked up
                    // and reported by verification.
                    FlatWrittenPaths[entry.Path] = targetPath;
                }
                else
                {
                    // Strip \\?\ extended-length prefix, drive colon, and any leading separators
                    // before joining — otherwise Path.Combine treats the entry as absolute and
                    // bypasses targetDir entirely.
                    var cleaned = MakeRelativeRestorePath(entry.Path);
                    var combined = Path.Combine(targetDir, cleaned);

                    // Path-traversal guard: ensure the combined path is still under targetDir
                    var canonicalTarget = Path.GetFullPath(targetDir);
                    var checkedCombined = AssertWithinTarget(combined, canonicalTarget);
                    if (checkedCombined is null)
                    {
                        // Reject entries that would escape via ../ or absolute paths
                        Interlocked.Increment(ref _filesFailed);
                        lock (_failedFiles)
                        {
                            _failedFiles.Add(new RestoreFileError { Path = entry.Path, Reason = "path_traversal_rejected" });
                        }
                        _log.Error($"[Restore] Rejected path-traversal entry: {entry.Path} (would resolve to {combined})");
                        return;
                    }
                    targetPath = checkedCombined;
                }

                // Create target directory if needed
                var dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // Long-path support: prefix with \\?\ for paths > 240 chars
                if (targetPath.Length > 240 && !targetPath.StartsWith(@"\\?\"))
                    targetPath = @"\\?\" + targetPath;

                // FileMode.Create truncates an existing file, including the original in in-place
                // mode.
                using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);

                // Set sparse file attribute if applicable (Windows-specific)
                if (entry.Sparse)
                {
                    try
                    {
                        // The sparse flag must be set on the open handle before data is written.
                        // Failure is only logged, and the file is written dense.
                        NtfsInterop.DeviceIoControl(
                            fileStream.SafeFileHandle.DangerousGetHandle(),
                            NtfsInterop.FSCTL_SET_SPARSE,
                            IntPtr.Zero, 0, IntPtr.Zero, 0,
                            out _, IntPtr.Zero);
                    }
                    catch (Exception ex)
                    {
                        _log.Agent($"[Restore] FSCTL_SET_SPARSE failed for {targetPath}: {ex.Message}");
                    }
                }

                // Blocks are written in manifest order. Order matters because the file is their
                // plain concatenation.
                foreach (var blockHash in entry.Blocks)
                {
                    // The permit is held only per block, so three entries can each download one
                    // block at a time.
                    await _downloadSemaphore.WaitAsync(_ct);
                    try
                    {
                        using var blockStream = await _storage.DownloadBlockAsync(blockHash, _ct);

                        // Read raw bytes from storage
                        using var memStream = new MemoryStream();
                        await blockStream.CopyToAsync(memStream, _ct);
                        var encrypted = memStream.ToArray();

                        // Decrypt if blockKey is available (either from manifest header unwrap or legacy fallback).
                        // V2 blocks are AAD-bound (AAD = first 16 bytes of content hash).
                        byte[] compressed;
                        if (GetBlockKeyBase64() is not null)
                        {
                            compressed = DecryptBlock(encrypted, blockHash);
                        }
                        else
                        {
                            compressed = encrypted;
                        }

                        // Decompress from Brotli before writing to disk
                        var decompressed = DecompressBlock(blockHash, compressed);

                        // The whole decompressed block is buffered in memory before writing.
                        await fileStream.WriteAsync(decompressed, _ct);
                        Interlocked.Add(ref _bytesRestored, decompressed.Length);
                    }
                    finally
                    {
                        _downloadSemaphore.Release();
                    }
                }

                // The data stream is closed first: its final flush would otherwise reset the
                // write time, and the named streams must be written before ReadOnly is set.
                await fileStream.DisposeAsync();

                // Restore ADS if requested
                if (_job.RestoreAds && entry.Ads is { Count: > 0 })
                {
                    await RestoreAlternateDataStreamsAsync(targetPath, entry.Ads);
                }

                // Restore file attributes
                if (!string.IsNullOrEmpty(entry.Attributes))
                {
                    try
                    {
                        // The manifest holds the FileAttributes value in hex (ManifestBuilder), e.g.
                        // "21" for ReadOnly | Archive. A ReadOnly attribute set here does not stop
                        // the later timestamp and ACL steps, which go through the path.
                        var attrs = (FileAttributes)Convert.ToInt32(entry.Attributes, 16);
                        File.SetAttributes(targetPath, attrs);
                    }
                    catch { /* attribute restore is best-effort */ }
                }

                // Restore timestamps
                if (!string.IsNullOrEmpty(entry.Modified))
                {
                    try
                    {
                        var modified = DateTime.Parse(entry.Modified, null, System.Globalization.DateTimeStyles.RoundtripKind);
                        File.SetLastWriteTimeUtc(targetPath, modified);
                    }
                    catch { /* timestamp restore is best-effort */ }
                }

                // Restore ACLs if requested
                if (_job.RestoreAcls && !string.IsNullOrEmpty(entry.Acl))
                {
                    RestoreAcl(targetPath, entry.Acl);
                }

                Interlocked.Increment(ref _filesRestored);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _filesFailed);
                lock (_failedFiles)
                {
                    _failedFiles.Add(new RestoreFileError { Path = entry.Path, Reason = ex.Message });
                }
                _log.Error($"[Restore] Failed to restore {entry.Path}: {ex.Message}");
            }
        }

        private void RestoreAcl(string targetPath, string sddlOrBase64)
        {
            try
            {
                // The captured ACL may be SDDL text or Base64-encoded SDDL. Decode Base64
                // first if detected, then strip any leading owner/group/SACL pieces so
                // FileSecurity accepts the string (managed API only restores the DACL —
                // owner + group + SACL require admin and raw Win32 calls).
                var sddl = sddlOrBase64;
                // Anything whose second character is not ':' and does not start with an O:, G:, D:
                // or S: tag is treated as Base64. Decode failure falls back to the raw text.
                if (sddl.Length > 1 && sddl[1] != ':' && !sddl.StartsWith("O:") && !sddl.StartsWith("G:") && !sddl.StartsWith("D:") && !sddl.StartsWith("S:"))
                {
                    try { sddl = Encoding.UTF8.GetString(Convert.FromBase64String(sddlOrBase64)); }
                    catch { sddl = sddlOrBase64; /* not Base64 — treat as raw SDDL */ }
                }
                var daclIdx = sddl.IndexOf("D:", StringComparison.Ordinal);
                // Strips owner and group; then S: after the DACL cuts the SACL off. An "S:" inside
                // a SID string would also match here.
                if (daclIdx > 0) sddl = sddl.Substring(daclIdx);
                var saclIdx = sddl.IndexOf("S:", StringComparison.Ordinal);
                if (saclIdx > 0) sddl = sddl.Substring(0, saclIdx);

                var fileSecurity = new FileSecurity();
                fileSecurity.SetSecurityDescriptorSddlForm(sddl);
                new FileInfo(targetPath).SetAccessControl(fileSecurity);
            }
            catch (Exception ex)
            {
                _log.Agent($"[Restore] ACL restore failed for {targetPath}: {ex.Message}");
            }
        }

        private async Task RestoreAlternateDataStreamsAsync(string targetPath, List<ManifestRestoreAds> adsEntries)
        {
            foreach (var ads in adsEntries)
            {
                try
                {
                    // ADS name in manifest includes colon prefix (":streamName:$DATA" or bare name)
                    var adsName = ads.Name;
                    // "[..^6]" removes exactly ":$DATA", e.g. ":Zone.Identifier:$DATA" →
                    // ":Zone.Identifier".
                    if (adsName.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase))
                        adsName = adsName[..^6];
                    if (!adsName.StartsWith(':'))
                        adsName = ":" + adsName;

                    // Appends ":name" to the file path, which opens a named stream on that file.
                    var adsPath = targetPath + adsName;

                    // ADS downloads do not take _downloadSemaphore. A failure in one stream is
                    // logged and never counted in _filesFailed.
                    using var adsFile = new FileStream(adsPath, FileMode.Create, FileAccess.Write, FileShare.None);

                    foreach (var blockHash in ads.Blocks)
                    {
                        using var blockStream = await _storage.DownloadBlockAsync(blockHash, _ct);

                        using var memStream = new MemoryStream();
                        await blockStream.CopyToAsync(memStream, _ct);
                        var encrypted = memStream.ToArray();

                        byte[] compressed;
                        if (GetBlockKeyBase64() is not null)
                        {
                            compressed = DecryptBlock(encrypted, blockHash);
                        }
                        else
                        {
                            compressed = encrypted;
                        }

                        var decompressed = DecompressBlock(blockHash, compressed, isAds: true);
                        await adsFile.WriteAsync(decompressed, _ct);
                    }
                }
                catch (Exception ex)
                {
                    _log.Agent($"[Restore] ADS restore failed for {targetPath}{ads.Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Verifies every restored file matches the size and file-level SHA-256 captured at backup time.
        /// Bumps <see cref="_filesFailed"/> on mismatch,
        /// so the final JOB_COMPLETE message reflects truthful success/failure.
        /// </summary>
        internal async Task<int> VerifyRestoredFilesAsync(List<ManifestRestoreEntry> entries, string targetDir)
        {
            var failed = 0;
            var verified = 0;
            var canonicalTarget = _job.RestoreInPlace ? "" : Path.GetFullPath(targetDir);
            var flat = _job.FlatRestore && !_job.RestoreInPlace;

            foreach (var entry in entries)
            {
                _ct.ThrowIfCancellationRequested();

                string restoredPath;
                if (_job.RestoreInPlace)
                {
                    restoredPath = entry.Path;
                }
                else if (flat)
                {
                    // Entries with no recorded flat path are skipped without counting as failures.
                    // These include EFS skips and entries rejected before recording.
                    if (!FlatWrittenPaths.TryGetValue(entry.Path, out var flatPath))
                        continue;
                    restoredPath = flatPath;
                }
                else
                {
                    var checkedRestored = AssertWithinTarget(Path.Combine(targetDir, MakeRelativeRestorePath(entry.Path)), canonicalTarget);
                    if (checkedRestored is null)
                    {
                        failed++;
                        _log.Agent($"[Restore] Verify FAIL (path traversal): {entry.Path}");
                        continue;
                    }
                    restoredPath = checkedRestored;
                }
                VerifyVerdict verdict;
                try
                {
                    // Only cancellation escapes; any other exception counts as a failed
                    // verification for that entry.
                    verdict = await CheckRestoredFileAsync(restoredPath, entry.Size, entry.HashFull, _ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    failed++;
                    _log.Error($"[Restore] Verify FAIL (exception): {entry.Path} — {ex.Message}");
                    continue;
                }

                switch (verdict)
                {
                    case VerifyVerdict.Ok:
                        verified++;
                        break;
                    case VerifyVerdict.Missing:
                        failed++;
                        _log.Agent($"[Restore] Verify FAIL (missing): {entry.Path}");
                        break;
                    case VerifyVerdict.SizeMismatch:
                        failed++;
                        _log.Error($"[Restore] Verify FAIL (size mismatch): {entry.Path} expected={entry.Size}");
                        break;
                    case VerifyVerdict.HashMismatch:
                        failed++;
                        _log.Error($"[Restore] Verify FAIL (hash mismatch): {entry.Path}");
                        break;
                }
            }

            _log.Agent($"[Restore] Verification: {verified} OK, {failed} failed (mode={(flat ? "flat" : _job.RestoreInPlace ? "in-place" : "structured")})");
            if (failed > 0) Interlocked.Add(ref _filesFailed, failed);
            return failed;
        }

        internal enum VerifyVerdict { Ok, Missing, SizeMismatch, HashMismatch }

        internal static async Task<VerifyVerdict> CheckRestoredFileAsync(string path, long expectedSize, string? expectedHashHex, CancellationToken ct)
        {
            if (!File.Exists(path)) return VerifyVerdict.Missing;

            var info = new FileInfo(path);
            // Size is checked before hashing so a truncated file fails without reading it. An
            // empty expected hash means size alone decides.
            if (info.Length != expectedSize) return VerifyVerdict.SizeMismatch;

            if (!string.IsNullOrEmpty(expectedHashHex))
            {
                // FileShare.ReadWrite lets the hash read succeed even if another process holds the
                // file open for writing.
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1024 * 1024]; // 1 MB chunks
                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    hasher.AppendData(buffer, 0, read);
                }
                var actualHex = Convert.ToHexString(hasher.GetCurrentHash()).ToLowerInvariant();
                if (!string.Equals(actualHex, expectedHashHex, StringComparison.OrdinalIgnoreCase))
                    return VerifyVerdict.HashMismatch;
            }

            return VerifyVerdict.Ok;
        }

        // ══════════════════════════════════════════════
        // Phase 4: Deep Verify (download-only, no writes)
        // ══════════════════════════════════════════════

        private async Task RunDeepVerifyAsync(List<ManifestRestoreEntry> entries)
        {
            _currentPhase = "verifying";
            ReportPhaseChange("verifying");

            long blocksChecked = 0;

            foreach (var entry in entries)
            {
                _ct.ThrowIfCancellationRequested();
                try
                {
                    var (ok, count) = await VerifyEntryAsync(entry);
                    // Added even for failed entries, so blocksVerified counts every block
                    // downloaded.
                    blocksChecked += count;

                    if (ok)
                    {
                        Interlocked.Increment(ref _filesRestored);
                    }
                    else
                    {
                        Interlocked.Increment(ref _filesFailed);
                        lock (_failedFiles)
                        {
                            _failedFiles.Add(new RestoreFileError
                            {
                                Path = entry.Path,
                                Reason = "verify_hash_mismatch"
                            });
                        }
                        _log.Error($"[Verify] Hash mismatch: {entry.Path}");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _filesFailed);
                    lock (_failedFiles)
                    {
                        _failedFiles.Add(new RestoreFileError
                        {
                            Path = entry.Path,
                            Reason = "verify_error: " + ex.Message
                        });
                    }
                    _log.Error($"[Verify] {entry.Path}: {ex.Message}");
                }
            }

            var duration = (int)(DateTime.UtcNow - _startedAt).TotalSeconds;

            _sendPipeMessage("VERIFY_RESULT", new
            {
                restoreJobId = _job.RestoreJobId,
                manifestJobId = _job.ManifestJobId,
                success = _filesFailed == 0,
                filesChecked = _filesRestored + _filesFailed,
                filesFailed = _filesFailed,
                blocksVerified = blocksChecked,
                durationSeconds = duration,
                failedFiles = _failedFiles
            });

            _log.Agent($"[Verify] Complete: {_filesRestored} ok, {_filesFailed} failed, {blocksChecked} blocks, {duration}s");
        }

        /// <summary>
        /// Downloads every block of the entry, decrypts, decompresses, and folds the
        /// bytes into an incremental SHA-256. Compares the result against entry.HashFull.
        /// No bytes are written — disk impact is zero.
        /// </summary>
        internal async Task<(bool ok, long blocksChecked)> VerifyEntryAsync(ManifestRestoreEntry entry)
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long blocks = 0;
            foreach (var blockHash in entry.Blocks)
            {
                _ct.ThrowIfCancellationRequested();

                await _downloadSemaphore.WaitAsync(_ct);
                try
                {
                    using var blockStream = await _storage.DownloadBlockAsync(blockHash, _ct);
                    using var memStream = new MemoryStream();
                    await blockStream.CopyToAsync(memStream, _ct);
                    var encrypted = memStream.ToArray();

                    byte[] compressed;
                    if (GetBlockKeyBase64() is not null)
                        compressed = DecryptBlock(encrypted, blockHash);
                    else
                        compressed = encrypted;

                    var decompressed = DecompressBlock(blockHash, compressed);
                    hasher.AppendData(decompressed);
                    blocks++;
                }
                finally
                {
                    _downloadSemaphore.Release();
                }
            }

            if (string.IsNullOrEmpty(entry.HashFull))
                return (true, blocks);

            var actualHex = Convert.ToHexString(hasher.GetCurrentHash()).ToLowerInvariant();
            // An entry whose HashFull is empty passes once all its blocks download, decrypt and
            // decompress.
            return (actualHex == entry.HashFull.ToLowerInvariant(), blocks);
        }

        // ── Decrypt AES-256 with a specific key (for unwrapping the block key) ──
        private byte[] DecryptAesGcmWithKey(byte[] encrypted, string keyBase64, byte[]? aad = null)
        {
            // Anything under 28 bytes cannot hold nonce and tag. An exactly 28-byte blob decrypts
            // to zero bytes.
            if (encrypted.Length < HeaderLen)
                throw new InvalidOperationException($"Encrypted blob too short: {encrypted.Length} < {HeaderLen}");

            var key = Convert.FromBase64String(keyBase64);
            var nonce = encrypted.AsSpan(0, IvLen);
            var tag = encrypted.AsSpan(IvLen, TagLen);
            var cipherText = encrypted.AsSpan(HeaderLen);

            var plainText = new byte[cipherText.Length];

            // A tag or key mismatch throws AuthenticationTagMismatchException, which callers
            // record as a per-file failure.
            using var aesGcm = new AesGcm(key, TagLen);
            if (aad is not null)
                aesGcm.Decrypt(nonce, cipherText, tag, plainText, aad);
            else
                aesGcm.Decrypt(nonce, cipherText, tag, plainText);

            return plainText;
        }

        // ── Decrypt manifest JSON ──
        private byte[] DecryptManifest(byte[] encrypted)
        {
            var keyBase64 = GetManifestKeyBase64()
                ?? throw new InvalidOperationException("No manifest decryption key available (set ManifestEncryptionKey or legacy EncryptionKey)");
            // The manifest itself is decrypted without AAD.
            return DecryptAesGcmWithKey(encrypted, keyBase64, null);
        }

        /// <summary>
        /// Decompress a block's payload from Brotli. If the payload is not Brotli
        /// (legacy uncompressed blocks), the raw decrypted bytes are returned unchanged.
        /// </summary>
        private byte[] DecompressBlock(string blockHash, byte[] decrypted, bool isAds = false)
        {
            var ctx = isAds ? "Restore-ADS" : "Restore";

            try
            {
                using var compMs = new MemoryStream(decrypted);
                using var brotli = new BrotliStream(compMs, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                // Data that is not Brotli falls back to returning the input, so a wrong decision
                // here yields raw bytes and is caught only by hash verification.
                brotli.CopyTo(outMs);
                return outMs.ToArray();
            }
            catch (Exception ex) when (
                ex is InvalidDataException
                || ex is IOException
                || ex.Message.Contains("Decoder", StringComparison.OrdinalIgnoreCase))
            {
                _log.Agent($"[{ctx}] Block {blockHash[..Math.Min(blockHash.Length, 16)]} not Brotli-compressed (fallback to raw): {ex.GetType().Name}");
                return decrypted;
            }
        }

        // ── Decrypt single block (per-block AAD bound) ──
        // V2: AAD = first 16 bytes of the block's content hash (hex-decoded).
        // This matches the writeback binding so a block can't be transplanted between files.
        private byte[] DecryptBlock(byte[] encrypted, string blockHash)
        {
            var keyBase64 = GetBlockKeyBase64()
                ?? throw new InvalidOperationException("No block decryption key available");
            // AAD is skipped when the manifest lacks the AadBound flag, so older unbound blocks
            // still decrypt.
            var aad = _aadBound && !string.IsNullOrEmpty(blockHash)
                ? ExtractAadFromHash(blockHash)
                : null;
            return DecryptAesGcmWithKey(encrypted, keyBase64, aad);
        }

        /// <summary>
        /// Converts a hex block hash into raw AAD bytes. The writeback uses the first 16 bytes
        /// of the content hash as AAD for per-block binding.
        /// </summary>
        private static byte[] ExtractAadFromHash(string hashHex)
        {
            // Block hash is lowercase hex (64 chars for SHA-256). Use the first 32 hex chars = 16 bytes.
            var aadHexSlice = hashHex.Length >= 32 ? hashHex[..32] : hashHex;
            // An odd-length slice drops its last hex character; a non-hex character throws
            // FormatException.
            var raw = new byte[aadHexSlice.Length / 2];
            for (var i = 0; i < raw.Length; i++)
                raw[i] = Convert.ToByte(aadHexSlice.Substring(i * 2, 2), 16);
            return raw;
        }

        // ══════════════════════════════════════════════
        // Progress Reporting
        // ══════════════════════════════════════════════

        private void ReportPhaseChange(string phase)
        {
            _sendPipeMessage("PHASE_CHANGE", new
            {
                restoreJobId = _job.RestoreJobId,
                phase
            });
        }

        private void ReportProgress()
        {
            _sendPipeMessage("PROGRESS", new
            {
                restoreJobId = _job.RestoreJobId,
                phase = _currentPhase,
                bytesRestored = _bytesRestored,
                filesRestored = _filesRestored,
                filesTotal = _filesTotal,
                etaSeconds = EstimateEta()
            });
        }

        private int EstimateEta()
        {
            // -1 means unknown. It is reported until the first file completes.
            if (_filesRestored == 0) return -1;
            var elapsed = (DateTime.UtcNow - _startedAt).TotalSeconds;
            var rate = _filesRestored / elapsed;
            var remaining = _filesTotal - _filesRestored;
            // Rate is files per second, e.g. 10 done in 20 s → 0.5/s; 30 remaining → ETA 60 s.
            return rate > 0 ? (int)(remaining / rate) : -1;
        }

        // ══════════════════════════════════════════════
        // IAsyncDisposable
        // ══════════════════════════════════════════════

        public ValueTask DisposeAsync()
        {
            // Must run only after RunAsync finishes; in-flight tasks that still call Release would
            // throw ObjectDisposedException.
            _downloadSemaphore.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
