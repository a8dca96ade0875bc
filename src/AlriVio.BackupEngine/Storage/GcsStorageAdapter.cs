using System.Net;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// Google Cloud Storage target: objects named by StoragePathBuilder's keys in one bucket.
/// Auth: the service account key (JSON) from the credentials, else the machine's application
/// default credentials; Endpoint, when set, is the storage API's base URL.
/// </summary>
public sealed class GcsStorageAdapter : IStorageAdapter
{
    private readonly Logger _log = Logger.Instance;
    private readonly StorageClient _client;
    private readonly string _bucket;
    private readonly StoragePathBuilder _paths;

    public GcsStorageAdapter(StorageCredentials creds)
    {
        _bucket = creds.Bucket ?? throw new ArgumentException("Bucket is required for GCS storage");
        _paths = new StoragePathBuilder(creds.PathPrefix);
        // A null credential lets the client builder fall back to application default credentials;
        // a null BaseUri keeps the default endpoint.
        _client = new StorageClientBuilder
        {
            GoogleCredential = string.IsNullOrEmpty(creds.ServiceAccountJson) ? null
                : CredentialFactory.FromJson<ServiceAccountCredential>(creds.ServiceAccountJson).ToGoogleCredential(),
            BaseUri = creds.Endpoint
        }.Build();
    }

    public async Task<bool> TestConnectivityAsync(CancellationToken ct)
    {
        try
        {
            // Fails when the bucket is missing or the credentials lack access; cancellation is
            // rethrown.
            await _client.GetBucketAsync(_bucket, cancellationToken: ct);
            _log.Agent($"[GCS] Connectivity OK: {_bucket}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error($"[GCS] Connectivity failed: {ex.Message}");
            return false;
        }
    }

    // A bucket has no free-space figure.
    public Task<long> GetAvailableSpaceAsync(CancellationToken ct) => Task.FromResult(-1L);

    /// <summary>
    /// Uploads from the stream's current position; an object with the same name is replaced.
    /// </summary>
    public async Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct) =>
        await _client.UploadObjectAsync(_bucket, _paths.BlockKey(blockHash), "application/octet-stream", data, cancellationToken: ct);

    public async Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct)
    {
        try
        {
            // Fetches only the object's metadata; 404 means absent, and any other error
            // propagates.
            await _client.GetObjectAsync(_bucket, _paths.BlockKey(blockHash), cancellationToken: ct);
            return true;
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct)
    {
        using var ms = new MemoryStream(manifestJson);
        await _client.UploadObjectAsync(_bucket, manifestKey, "application/json", ms, cancellationToken: ct);
        _log.Agent($"[GCS] Manifest uploaded: {manifestKey} ({manifestJson.Length} bytes)");
    }

    /// <summary>
    /// A missing block surfaces as the client's GoogleApiException, since DownloadAsync does not
    /// translate 404.
    /// </summary>
    public async Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct) =>
        new MemoryStream(await DownloadAsync(_paths.BlockKey(blockHash), ct));

    public async Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct)
    {
        // Lists keys starting with "{jobId}-"; when none yields a generation the result is
        // FileNotFoundException.
        var latest = StoragePathBuilder.LatestManifest(await ListKeysAsync($"{_paths.ManifestsPrefix}{jobId}-", ct), jobId)
            ?? throw new FileNotFoundException($"Manifest not found for job {jobId}");
        return await DownloadAsync(latest, ct);
    }

    public async Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct) =>
        (await ListKeysAsync(_paths.ManifestsPrefix, ct)).Select(StoragePathBuilder.ExtractJobId).OfType<string>().Distinct().ToList();

    private async Task<byte[]> DownloadAsync(string key, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        // The whole object is buffered in memory before being returned.
        await _client.DownloadObjectAsync(_bucket, key, ms, cancellationToken: ct);
        return ms.ToArray();
    }

    private async Task<List<string>> ListKeysAsync(string prefix, CancellationToken ct)
    {
        var keys = new List<string>();
        // Objects are listed lazily, page by page; WithCancellation carries ct into the
        // enumeration.
        await foreach (var obj in _client.ListObjectsAsync(_bucket, prefix).WithCancellation(ct))
            keys.Add(obj.Name);
        return keys;
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
