using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// A folder on this machine (a local disk or an already mounted share) as a backup target: the
/// same file layout as the network adapter, without its share logon.
/// </summary>
public sealed class LocalStorageAdapter : IStorageAdapter
{
    private readonly Logger _log = Logger.Instance;
    private readonly string _root;
    private readonly StoragePathBuilder _paths;

    public LocalStorageAdapter(StorageCredentials creds)
    {
        _root = creds.LocalPath ?? throw new ArgumentException("LocalPath is required for local storage");
        _paths = new StoragePathBuilder(creds.PathPrefix);
    }

    private string ManifestDir => StoragePathBuilder.ToLocalPath(_root, _paths.ManifestsPrefix);

    public Task<bool> TestConnectivityAsync(CancellationToken ct)
    {
        try
        {
            // Creating the manifests folder proves the target is writable.
            Directory.CreateDirectory(ManifestDir);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _log.Error($"[LocalStorage] Connectivity failed: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    public Task<long> GetAvailableSpaceAsync(CancellationToken ct)
    {
        try { return Task.FromResult(new DriveInfo(Path.GetFullPath(_root)).AvailableFreeSpace); }
        catch { return Task.FromResult(-1L); }
    }

    public async Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct)
    {
        var localPath = StoragePathBuilder.ToLocalPath(_root, _paths.BlockKey(blockHash));
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        await WriteBlockFileAsync(localPath, data, ct);
    }

    /// <summary>
    /// Copies data from its current position to a temporary file beside path, then moves it over
    /// path (and any existing block with the same hash), so a failed copy never leaves a cut-off
    /// block under its name. FileShare.None blocks concurrent readers of the temporary file.
    /// </summary>
    internal static async Task WriteBlockFileAsync(string path, Stream data, CancellationToken ct)
    {
        var tmpPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await data.CopyToAsync(fs, 81920, ct);
            File.Move(tmpPath, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmpPath); } catch { }
            throw;
        }
    }

    public Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct) =>
        Task.FromResult(File.Exists(StoragePathBuilder.ToLocalPath(_root, _paths.BlockKey(blockHash))));

    public async Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct)
    {
        var localPath = StoragePathBuilder.ToLocalPath(_root, manifestKey);
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        await File.WriteAllBytesAsync(localPath, manifestJson, ct);
        _log.Agent($"[LocalStorage] Manifest uploaded: {manifestKey}");
    }

    public async Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct)
    {
        var localPath = StoragePathBuilder.ToLocalPath(_root, _paths.BlockKey(blockHash));
        if (!File.Exists(localPath))
            throw new FileNotFoundException("Block not found: " + blockHash, localPath);
        return new MemoryStream(await File.ReadAllBytesAsync(localPath, ct));
    }

    public async Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct)
    {
        var latest = Directory.Exists(ManifestDir)
            ? StoragePathBuilder.LatestManifest(Directory.GetFiles(ManifestDir, $"{jobId}-*"), jobId)
            : null;
        if (latest == null)
            throw new FileNotFoundException($"Manifest not found for job {jobId}");
        return await File.ReadAllBytesAsync(latest, ct);
    }

    public Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct)
    {
        if (!Directory.Exists(ManifestDir))
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        IReadOnlyList<string> jobIds = Directory.GetFiles(ManifestDir, "*.json.enc")
            .Select(StoragePathBuilder.ExtractJobId)
            .OfType<string>()
            .Distinct()
            .ToList();
        return Task.FromResult(jobIds);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
