/*
 * Stores backup blocks and manifests as files under a UNC share, and authenticates to the share
 * through the Windows networking API before any file access. Each public operation first calls
 * EnsureConnected, which opens the connection once per instance and records that in _connected;
 * DisposeAsync closes it again. Keys from StoragePathBuilder become file paths under the share.
 * Block writes go through LocalStorageAdapter.WriteBlockFileAsync, while manifests are read and
 * written whole. StoragePathBuilder also picks a job's latest manifest and parses job ids out of
 * file names.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// LAN UNC share storage adapter.
/// Writes blocks and manifests to \\server\share.
/// Requires network credentials (via WNetAddConnection2).
/// 
/// Path layout: same as S3 — PathPrefix/blocks/{hash}.enc
/// Auth: UNC username/password via Windows API
/// </summary>
public sealed class NetworkStorageAdapter : IStorageAdapter, IAsyncDisposable
{
    private readonly Logger _log = Logger.Instance;
    private readonly string _uncPath;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Builds the relative keys for blocks and the manifests folder from the configured prefix;
    /// ToLocalPath places those keys under _uncPath.
    /// </summary>
    private readonly StoragePathBuilder _paths;
    /// <summary>
    /// Set only after WNetAddConnection2W succeeds or reports an existing session, so a failed
    /// connect is tried again on the next call; DisposeAsync clears it.
    /// </summary>
    private bool _connected;

    // WNetAddConnection2 for UNC auth
    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2W(
        ref NETRESOURCE netResource, string password, string username, int flags);

    /// <summary>
    /// Called only from DisposeAsync, to drop the connection opened for _uncPath.
    /// </summary>
    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2W(string name, int flags, bool force);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(
        string lpDirectoryName,
        out ulong lpFreeBytesAvailableToCaller,
        out ulong lpTotalNumberOfBytes,
        out ulong lpTotalNumberOfFreeBytes);

    /// <summary>
    /// Win32 values: the resource is a disk share, and the connection is temporary, so Windows does
    /// not remember it for restoring at later logons.
    /// </summary>
    private const int RESOURCETYPE_DISK = 0x00000001;
    private const int CONNECT_TEMPORARY = 0x00000004;

    /// <summary>
    /// Mirrors the Win32 NETRESOURCEW layout field for field, so the field order and the Unicode
    /// string marshaling must not change; unset fields stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    public NetworkStorageAdapter(StorageCredentials creds)
    {
        // Only the share path is checked; username and password are passed to the API as given.
        _uncPath = creds.UncPath ?? throw new ArgumentException("UncPath is required for network storage");
        _username = creds.UncUsername;
        _password = creds.UncPassword;
        _paths = new StoragePathBuilder(creds.PathPrefix);
    }

    private void EnsureConnected()
    {
        // Once connected, every later call returns here without touching the network.
        if (_connected) return;

        // With no local name, the share is authenticated by its UNC path alone instead of being
        // mapped to a drive letter.
        var nr = new NETRESOURCE
        {
            dwType = RESOURCETYPE_DISK,
            lpRemoteName = _uncPath,
            lpLocalName = null,
            lpProvider = null,
            lpComment = null
        };

        int rc = WNetAddConnection2W(ref nr, _password, _username, CONNECT_TEMPORARY);
        if (rc != 0 && rc != 1219 /* ERROR_SESSION_CREDENTIAL_CONFLICT — already connected */)
        {
            // Any other nonzero code throws before _connected is set, so the caller sees the Win32
            // error number and the next operation tries to connect again.
            throw new InvalidOperationException(
                $"WNetAddConnection2 failed for {_uncPath}: error code {rc}");
        }

        _connected = true;
        _log.Agent($"[NetworkStorage] Connected to {_uncPath}");
    }

    // ═══════════════════════════════════════════
    // IStorageAdapter Implementation
    // ═══════════════════════════════════════════

    public Task<bool> TestConnectivityAsync(CancellationToken ct)
    {
        try
        {
            EnsureConnected();
            // Test write by creating manifests directory
            var testDir = Path.Combine(_uncPath, _paths.ManifestsPrefix.Replace('/', '\\'));
            Directory.CreateDirectory(testDir);
            _log.Agent($"[NetworkStorage] Connectivity OK: {_uncPath}");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // Any failure, including a refused connection from EnsureConnected, is logged and
            // reported as false instead of being thrown.
            _log.Error($"[NetworkStorage] Connectivity failed: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    public Task<long> GetAvailableSpaceAsync(CancellationToken ct)
    {
        try
        {
            EnsureConnected();

            // Only the free bytes available to the calling account are kept, which can be less
            // than the share's total free space when quotas apply; the two discarded outputs are
            // the total size and the total free bytes.
            if (GetDiskFreeSpaceExW(_uncPath, out ulong freeBytesAvailable,
                out ulong _, out ulong _))
            {
                return Task.FromResult((long)freeBytesAvailable);
            }

            // -1 means the size is unknown, both when the API call fails and when connecting
            // throws.
            return Task.FromResult(-1L); // unknown
        }
        catch
        {
            return Task.FromResult(-1L);
        }
    }

    public async Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct)
    {
        EnsureConnected();
        var key = _paths.BlockKey(blockHash);
        // length is not used; the whole stream is written to the block's file path under the
        // share.
        var localPath = StoragePathBuilder.ToLocalPath(_uncPath, key);

        // Blocks go into a folder that may not exist yet on a fresh share; CreateDirectory does
        // nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        await LocalStorageAdapter.WriteBlockFileAsync(localPath, data, ct);
    }

    public Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct)
    {
        EnsureConnected();
        var key = _paths.BlockKey(blockHash);
        var localPath = StoragePathBuilder.ToLocalPath(_uncPath, key);
        // Existence is judged by the file's presence alone, not by its size or content.
        return Task.FromResult(File.Exists(localPath));
    }

    public async Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct)
    {
        EnsureConnected();
        var localPath = StoragePathBuilder.ToLocalPath(_uncPath, manifestKey);

        // Ensure directory exists
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        // WriteAllBytesAsync replaces an existing file, so uploading the same key twice keeps the
        // later bytes.
        await File.WriteAllBytesAsync(localPath, manifestJson, ct);

        _log.Agent($"[NetworkStorage] Manifest uploaded: {manifestKey}");
    }

    public async Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct)
    {
        EnsureConnected();
        var key = _paths.BlockKey(blockHash);
        var localPath = StoragePathBuilder.ToLocalPath(_uncPath, key);

        if (!File.Exists(localPath))
            throw new FileNotFoundException("Block not found: " + blockHash, localPath);

        // The whole block is read into memory, so the caller gets a seekable stream that starts at
        // position 0.
        var bytes = await File.ReadAllBytesAsync(localPath, ct);
        return new MemoryStream(bytes);
    }

    public async Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct)
    {
        EnsureConnected();
        var manifestDir = StoragePathBuilder.ToLocalPath(_uncPath, _paths.ManifestsPrefix);

        // A missing manifests folder is reported as a missing manifest, not as an empty result.
        if (!Directory.Exists(manifestDir))
            throw new FileNotFoundException($"Manifests directory not found for job {jobId}");

        // The latest version of this job's manifest (highest generation); "{jobId}-*" also matches
        // the manifests of a job whose id starts with "{jobId}-", which the choice leaves out.
        var latest = StoragePathBuilder.LatestManifest(Directory.GetFiles(manifestDir, $"{jobId}-*"), jobId)
            ?? throw new FileNotFoundException($"Manifest not found for job {jobId}");
        return await File.ReadAllBytesAsync(latest, ct);
    }

    public Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct)
    {
        EnsureConnected();
        var manifestDir = StoragePathBuilder.ToLocalPath(_uncPath, _paths.ManifestsPrefix);

        if (!Directory.Exists(manifestDir))
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Only encrypted manifest files count. Names that ExtractJobId cannot parse give null and
        // are dropped, and Distinct collapses the several generations of one job into a single id,
        // keeping first-seen order.
        var files = Directory.GetFiles(manifestDir, "*.json.enc");
        var jobIds = files
            .Select(f => StoragePathBuilder.ExtractJobId(Path.GetFileName(f)))
            .Where(id => id != null)
            .Distinct()
            .ToList();

        return Task.FromResult<IReadOnlyList<string>>(jobIds!);
    }

    // ═══════════════════════════════════════════
    // Lifecycle
    // ═══════════════════════════════════════════

    public ValueTask DisposeAsync()
    {
        if (_connected)
        {
            // force closes the connection even with files still open on it. The return code is
            // only logged, and the flag is cleared either way, so a second dispose does nothing.
            int rc = WNetCancelConnection2W(_uncPath, 0, force: true);
            _log.Agent($"[NetworkStorage] Disconnected from {_uncPath} (result={rc})");
            _connected = false;
        }
        return ValueTask.CompletedTask;
    }
}
