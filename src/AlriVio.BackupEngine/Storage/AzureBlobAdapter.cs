using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// Azure Blob Storage target: blobs named by StoragePathBuilder's keys in one container.
/// Auth: the account's connection string, or its name and shared key (Endpoint, when set, is the
/// blob service URL, e.g. an emulator's http://127.0.0.1:10000/devstoreaccount1).
/// </summary>
public sealed class AzureBlobAdapter : IStorageAdapter
{
    private readonly Logger _log = Logger.Instance;
    private readonly BlobContainerClient _container;
    private readonly StoragePathBuilder _paths;

    public AzureBlobAdapter(StorageCredentials creds)
    {
        var container = creds.Container ?? throw new ArgumentException("Container is required for Azure storage");
        // A connection string takes precedence; AccountName and AccountKey are ignored when it is
        // set.
        if (!string.IsNullOrEmpty(creds.ConnectionString))
            _container = new BlobContainerClient(creds.ConnectionString, container);
        else
        {
            var account = creds.AccountName ?? throw new ArgumentException("ConnectionString or AccountName is required for Azure storage");
            // Without Endpoint the public blob URL is used; TrimEnd keeps a trailing slash from
            // producing "//" before the container name.
            var service = (creds.Endpoint ?? $"https://{account}.blob.core.windows.net").TrimEnd('/');
            _container = new BlobContainerClient(new Uri($"{service}/{container}"),
                new StorageSharedKeyCredential(account, creds.AccountKey ?? throw new ArgumentException("AccountKey is required for Azure storage")));
        }
        _paths = new StoragePathBuilder(creds.PathPrefix);
    }

    public async Task<bool> TestConnectivityAsync(CancellationToken ct)
    {
        try
        {
            // Fails when the container is missing or the credentials are rejected; cancellation is
            // rethrown rather than reported as false.
            await _container.GetPropertiesAsync(cancellationToken: ct);
            _log.Agent($"[Azure] Connectivity OK: {_container.Name}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error($"[Azure] Connectivity failed: {ex.Message}");
            return false;
        }
    }

    // A container has no free-space figure.
    public Task<long> GetAvailableSpaceAsync(CancellationToken ct) => Task.FromResult(-1L);

    public async Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct) =>
        await _container.GetBlobClient(_paths.BlockKey(blockHash)).UploadAsync(data, overwrite: true, ct);

    public async Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct) =>
        (await _container.GetBlobClient(_paths.BlockKey(blockHash)).ExistsAsync(ct)).Value;

    public async Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct)
    {
        await _container.GetBlobClient(manifestKey).UploadAsync(BinaryData.FromBytes(manifestJson), overwrite: true, ct);
        _log.Agent($"[Azure] Manifest uploaded: {manifestKey} ({manifestJson.Length} bytes)");
    }

    public async Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct)
    {
        try
        {
            // The whole blob is buffered in memory; 404 becomes FileNotFoundException, and other
            // failures propagate as RequestFailedException.
            return (await _container.GetBlobClient(_paths.BlockKey(blockHash)).DownloadContentAsync(ct)).Value.Content.ToStream();
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            throw new FileNotFoundException("Block not found: " + blockHash);
        }
    }

    public async Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct)
    {
        // Only keys starting with "{jobId}-" are listed; LatestManifest picks the generation, and
        // none found gives FileNotFoundException.
        var latest = StoragePathBuilder.LatestManifest(await ListKeysAsync($"{_paths.ManifestsPrefix}{jobId}-", ct), jobId)
            ?? throw new FileNotFoundException($"Manifest not found for job {jobId}");
        return (await _container.GetBlobClient(latest).DownloadContentAsync(ct)).Value.Content.ToArray();
    }

    /// <summary>
    /// Several generations of one job collapse to one id, and keys without a parsable job id are
    /// dropped.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct) =>
        (await ListKeysAsync(_paths.ManifestsPrefix, ct)).Select(StoragePathBuilder.ExtractJobId).OfType<string>().Distinct().ToList();

    private async Task<List<string>> ListKeysAsync(string prefix, CancellationToken ct)
    {
        var keys = new List<string>();
        // Enumeration pages through every blob under the prefix before returning.
        await foreach (var blob in _container.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, ct))
            keys.Add(blob.Name);
        return keys;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
