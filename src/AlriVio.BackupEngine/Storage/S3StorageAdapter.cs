/*
 * Stores backup blocks and manifests as objects in an S3 bucket, or in an S3-compatible service
 * when an endpoint is configured. A block of up to 10 MB goes in a single PUT; a larger one goes
 * as a multipart upload whose parts upload concurrently, at most three at once. Each PUT and each
 * part is retried through RetryAsync with fixed backoffs. Manifest lookups page through
 * ListObjectsV2, and StoragePathBuilder chooses the latest generation and parses job ids. A single
 * AmazonS3Client serves every call, including the concurrent part tasks, and is disposed with the
 * adapter.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// AWS S3 storage adapter.
/// Writes blocks and manifests to an S3 bucket.
/// 
/// Path layout: PathPrefix/blocks/{hash}.enc, PathPrefix/manifests/{job}-{gen}.json.enc
/// Auth: Access key + secret key from credentials
/// Retry: 4 attempts with 5s, 15s, 60s backoff
/// Multipart: Used for blocks > 10 MB
/// </summary>
public sealed class S3StorageAdapter : IStorageAdapter, IAsyncDisposable
{
    private readonly Logger _log = Logger.Instance;
    private readonly AmazonS3Client _client;
    private readonly string _bucket;
    private readonly StoragePathBuilder _paths;

    // Retry backoff schedule: 5s, 15s, 60s
    private static readonly int[] RetryBackoffMs = { 5000, 15000, 60000 };
    /// <summary>
    /// Three retries after the first try give four attempts in all; the fourth failure propagates
    /// to the caller.
    /// </summary>
    private const int MaxRetries = 3;

    // Multipart threshold — above this we use multipart upload
    private const int MultipartPartSize = 10 * 1024 * 1024; // 10 MB parts

    // Max parallel part streams for multipart uploads
    private const int MultipartParallelStreams = 3;

    public S3StorageAdapter(StorageCredentials creds)
    {
        _bucket = creds.Bucket ?? throw new ArgumentException("Bucket is required for S3 storage");
        _paths = new StoragePathBuilder(creds.PathPrefix);

        var config = new AmazonS3Config();
        if (!string.IsNullOrEmpty(creds.Endpoint))
        {
            config.ServiceURL = creds.Endpoint.StartsWith("http") ? creds.Endpoint : $"https://{creds.Endpoint}";
            config.ForcePathStyle = true; // Required for custom endpoints
        }
        if (!string.IsNullOrEmpty(creds.Region))
        {
            // Setting RegionEndpoint clears ServiceURL, which would send an S3-compatible target to
            // AWS; beside an endpoint the region only signs the requests.
            if (string.IsNullOrEmpty(creds.Endpoint))
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(creds.Region);
            else
                config.AuthenticationRegion = creds.Region;
        }

        _client = new AmazonS3Client(creds.AccessKey, creds.SecretKey, config);
    }

    // ═══════════════════════════════════════════
    // IStorageAdapter Implementation
    // ═══════════════════════════════════════════

    public async Task<bool> TestConnectivityAsync(CancellationToken ct)
    {
        try
        {
            // Lightweight list of manifests — does not require write permissions
            await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = _paths.ManifestsPrefix,
                MaxKeys = 1
            }, ct);

            _log.Agent($"[S3] Connectivity OK: {_bucket}");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including bad keys, a missing bucket or cancellation, ends as false
            // instead of propagating.
            _log.Error($"[S3] Connectivity failed: {ex.Message}");
            return false;
        }
    }

    public Task<long> GetAvailableSpaceAsync(CancellationToken ct)
    {
        // S3 has no meaningful "available space" concept
        return Task.FromResult(-1L);
    }

    public async Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct)
    {
        var key = _paths.BlockKey(blockHash);

        // Example: a block of 10 485 760 bytes (10 MB) takes this branch; one byte more goes
        // multipart.
        if (length <= MultipartPartSize)
        {
            // Simple upload — rewind stream before each attempt
            await RetryAsync(async () =>
            {
                // Setting Position requires a seekable stream; a non-seekable one throws here, and
                // that exception is retried like any other.
                data.Position = 0;
                await _client.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = _bucket,
                    Key = key,
                    InputStream = data,
                    // The SDK would close the stream after the first attempt, and the retry's rewind would fail.
                    AutoCloseStream = false,
                    ContentType = "application/octet-stream"
                }, ct);
            }, ct);
        }
        else
        {
            await MultipartUploadAsync(key, data, length, ct);
        }
    }

    private async Task MultipartUploadAsync(string key, Stream data, long length, CancellationToken ct)
    {
        // The upload is initiated outside the try below, so if this fails there is no upload id
        // and nothing to abort.
        var initResponse = await _client.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest
        {
            BucketName = _bucket,
            Key = key,
            ContentType = "application/octet-stream"
        }, ct);

        var uploadId = initResponse.UploadId;
        var partETags = new List<PartETag>();
        // Acquired on the loop thread before each part task starts and released in that task's
        // finally, so the loop waits while three parts are in flight.
        var semaphore = new SemaphoreSlim(MultipartParallelStreams);

        byte[]? underlyingBuffer = null;
        var underlyingOffset = 0;
        // TryGetBuffer succeeds only for a MemoryStream whose array may be exposed. Parts are then
        // cut from that array starting at the stream's origin offset, whatever the stream's
        // current Position.
        if (data is System.IO.MemoryStream memoryStream && memoryStream.TryGetBuffer(out var buffer))
        {
            underlyingBuffer = buffer.Array;
            underlyingOffset = buffer.Offset;
        }

        try
        {
            // Example: a 25 MB block gives ceil(25 / 10) = 3 parts, at offsets 0, 10 MB and 20 MB,
            // sized 10, 10 and 5 MB.
            var totalParts = (int)Math.Ceiling((double)length / MultipartPartSize);
            var uploadTasks = new List<Task<PartETag>>();

            for (int partNumber = 1; partNumber <= totalParts; partNumber++)
            {
                var offset = (partNumber - 1) * (long)MultipartPartSize;
                // Min limits the last part to the bytes left, and the int cast cannot overflow
                // because the value never exceeds MultipartPartSize.
                var partSize = (int)Math.Min(MultipartPartSize, length - offset);

                Stream partStreamForUpload;
                int partSizeForUpload;
                byte[]? legacyCopyBuf = null; // declared outside if — valid for lambda capture

                // Zero-copy: create a MemoryStream directly from the body's underlying
                // array at the correct offset. No ToArray() call = no copy.
                // Legacy fallback: copy into temp buffer only if data is not backed
                // by a directly accessible byte[] (network streams, non-MemoryStream).
                if (underlyingBuffer != null)
                {
                    partStreamForUpload = new System.IO.MemoryStream(
                        underlyingBuffer, underlyingOffset + (int)offset, partSize,
                        writable: false, publiclyVisible: false);
                    partSizeForUpload = partSize;
                }
                else
                {
                    // Fallback: read into a temporary part buffer
                    legacyCopyBuf = new byte[partSize];
                    int bytesRead = 0;
                    while (bytesRead < partSize)
                    {
                        int read = await data.ReadAsync(legacyCopyBuf.AsMemory(bytesRead, partSize - bytesRead), ct);
                        // A stream that ends early leaves a short part, and bytesRead, not
                        // partSize, becomes the size sent for this part.
                        if (read == 0) break;
                        bytesRead += read;
                    }
                    partStreamForUpload = new System.IO.MemoryStream(legacyCopyBuf, 0, bytesRead);
                    partSizeForUpload = bytesRead;
                }

                var pn = partNumber; // capture loop variable

                // Waiting before Task.Run slows the reading loop as well as the uploads.
                // Cancellation while waiting throws into the catch below, which aborts the upload.
                await semaphore.WaitAsync(ct);
                uploadTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Per-part retry (4 attempts, 5s/15s/60s); each attempt reads
                        // the part through a fresh stream over the same bytes
                        return await RetryAsync(async () =>
                        {
                            // Each attempt gets a new stream, so a retry never depends on the
                            // previous attempt's stream position or disposal.
                            Stream attemptStream = underlyingBuffer != null
                                ? new System.IO.MemoryStream(underlyingBuffer, underlyingOffset + (int)offset, partSize,
                                    writable: false, publiclyVisible: false)
                                : new System.IO.MemoryStream(legacyCopyBuf!, 0, partSizeForUpload);
                            using (attemptStream)
                            {
                                var uploadRequest = new UploadPartRequest
                                {
                                    BucketName = _bucket,
                                    Key = key,
                                    UploadId = uploadId,
                                    PartNumber = pn,
                                    PartSize = partSizeForUpload,
                                    InputStream = attemptStream
                                };

                                var resp = await _client.UploadPartAsync(uploadRequest, ct);
                                // Each part's ETag is paired with its part number, because the
                                // completion request needs both.
                                return new PartETag(pn, resp.ETag);
                            }
                        }, ct);
                    }
                    finally
                    {
                        // The semaphore is released whether the part succeeds or exhausts its
                        // retries, so a failing part cannot stop the remaining parts from
                        // starting.
                        semaphore.Release();
                        partStreamForUpload.Dispose();
                    }
                }, ct));
            }

            // WhenAll waits for every part task and then throws if any failed after its retries,
            // which sends control to the abort below.
            var results = await Task.WhenAll(uploadTasks);
            // WhenAll already returns results in task order, which is part order; the sort keeps
            // the list ascending, as CompleteMultipartUpload requires.
            foreach (var etag in results.OrderBy(e => e.PartNumber))
                partETags.Add(etag);

            await _client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = _bucket,
                Key = key,
                UploadId = uploadId,
                PartETags = partETags
            }, ct);
        }
        catch
        {
            // Abort on failure to avoid orphaned multipart uploads
            try
            {
                // The abort uses the same token, and any failure here, including one caused by
                // cancellation, is swallowed so that the original exception is the one rethrown.
                await _client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                {
                    BucketName = _bucket,
                    Key = key,
                    UploadId = uploadId
                }, ct);
            }
            catch { /* best effort cleanup */ }
            // throw; keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    public async Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct)
    {
        try
        {
            var key = _paths.BlockKey(blockHash);
            // A HEAD request. Only a 404 means the block is absent; other errors, such as access
            // denied, propagate, and there is no retry here.
            await _client.GetObjectMetadataAsync(_bucket, key, ct);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct)
    {
        await RetryAsync(async () =>
        {
            // The stream is recreated inside the lambda, so each retry sends the full manifest
            // from byte 0.
            using var ms = new MemoryStream(manifestJson);
            await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _bucket,
                Key = manifestKey,
                InputStream = ms,
                ContentType = "application/json"
            }, ct);
        }, ct);

        _log.Agent($"[S3] Manifest uploaded: {manifestKey} ({manifestJson.Length} bytes)");
    }

    public async Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct)
    {
        var key = _paths.BlockKey(blockHash);
        // The whole object is buffered into memory, so the caller gets a seekable stream rewound
        // to 0. A missing key surfaces as AmazonS3Exception, not as FileNotFoundException.
        var response = await _client.GetObjectAsync(_bucket, key, ct);
        var ms = new MemoryStream();
        await response.ResponseStream.CopyToAsync(ms, ct);
        ms.Position = 0;
        return ms;
    }

    public async Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct)
    {
        // Find the latest manifest for this job
        var prefix = $"{_paths.ManifestsPrefix}{jobId}-";
        // The trailing '-' in the prefix stops job "a" from matching "ab-" keys, but "a-b-" keys
        // still match, and LatestManifest filters those out.
        var keys = new List<string>();
        string? continuationToken = null;

        do
        {
            var resp = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = prefix,
                ContinuationToken = continuationToken
            }, ct);

            keys.AddRange(resp.S3Objects.Select(o => o.Key));

            // ListObjectsV2 returns at most 1000 keys per page; the continuation token fetches
            // later pages until IsTruncated is false.
            continuationToken = resp.IsTruncated ? resp.NextContinuationToken : null;
        } while (continuationToken != null);

        // "Latest" is the highest generation in the key: upload times have a 1 s resolution.
        var latest = StoragePathBuilder.LatestManifest(keys, jobId)
            ?? throw new FileNotFoundException($"Manifest not found for job {jobId}");

        var response = await _client.GetObjectAsync(_bucket, latest, ct);
        using var ms = new MemoryStream();
        await response.ResponseStream.CopyToAsync(ms, ct);
        return ms.ToArray();
    }

    public async Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct)
    {
        // The set collapses the many generations of each job into one id; its order, and so the
        // order of the returned list, is not defined.
        var jobIds = new HashSet<string>();
        string? continuationToken = null;

        do
        {
            var resp = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = _paths.ManifestsPrefix,
                ContinuationToken = continuationToken
            }, ct);

            foreach (var obj in resp.S3Objects)
            {
                // Keys that ExtractJobId cannot parse give null and are skipped.
                var jobId = StoragePathBuilder.ExtractJobId(obj.Key);
                if (jobId != null) jobIds.Add(jobId);
            }

            continuationToken = resp.IsTruncated ? resp.NextContinuationToken : null;
        } while (continuationToken != null);

        return jobIds.ToList();
    }

    // ═══════════════════════════════════════════
    // Retry Logic (4 attempts: 5s, 15s, 60s)
    // ═══════════════════════════════════════════

    private async Task RetryAsync(Func<Task> action, CancellationToken ct)
    {
        // Example: failures on attempts 0, 1 and 2 wait 5 s, 15 s and 60 s, and a failure on
        // attempt 3 fails the filter and propagates to the caller.
        var attempt = 0;
        while (attempt <= MaxRetries)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex) when (attempt < MaxRetries)
            {
                var backoffMs = RetryBackoffMs[attempt];
                _log.Agent($"[S3] Retry {attempt + 1}/{MaxRetries} after {backoffMs}ms: {ex.Message}");
                // Every exception type is retried, including cancellation raised inside the
                // action; the delay then throws OperationCanceledException at once, because the
                // token is already cancelled.
                await Task.Delay(backoffMs, ct);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Uses the same schedule as the void overload but returns the action's value, which lets a
    /// part upload hand back its ETag.
    /// </summary>
    private async Task<T> RetryAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        var attempt = 0;
        while (attempt <= MaxRetries)
        {
            try
            {
                return await action();
            }
            catch (Exception ex) when (attempt < MaxRetries)
            {
                var backoffMs = RetryBackoffMs[attempt];
                _log.Agent($"[S3] Retry {attempt + 1}/{MaxRetries} after {backoffMs}ms: {ex.Message}");
                await Task.Delay(backoffMs, ct);
            }
            attempt++;
        }
        // Reached only if the loop ends without returning or throwing, which the filter prevents,
        // because the last attempt's exception escapes instead.
        throw new InvalidOperationException("Unreachable — retry loop exhausted");
    }

    public async ValueTask DisposeAsync()
    {
        // The adapter must not be used after disposal, because every method goes through this
        // client.
        _client.Dispose();
        await ValueTask.CompletedTask;
    }
}
