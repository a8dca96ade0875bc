namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// A backup target. Blocks are stored as {prefix}/blocks/{hash}.enc and manifests as
/// {prefix}/manifests/{jobId}-{generation}.json.enc (see StoragePathBuilder).
/// </summary>
public interface IStorageAdapter : IAsyncDisposable
{
    Task<bool> TestConnectivityAsync(CancellationToken ct);
    /// <summary>Free bytes on the target, or -1 when unknown.</summary>
    Task<long> GetAvailableSpaceAsync(CancellationToken ct);
    Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct);
    Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct);
    /// <summary>Stores a manifest under its full key (ManifestsPrefix + file name).</summary>
    Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct);
    Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct);
    /// <summary>The latest generation of the job's manifest.</summary>
    Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct);
    /// <summary>The job ids that have a manifest.</summary>
    Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct);
}

/// <summary>Result of StorageAdapterFactory.TestAsync; AvailableBytes is -1 when unknown.</summary>
public sealed record StorageTestResult(bool Success, long LatencyMs, long AvailableBytes, string? Error = null);
