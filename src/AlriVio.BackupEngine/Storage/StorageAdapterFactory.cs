using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// Factory for creating the correct storage adapter based on credential provider.
/// </summary>
public static class StorageAdapterFactory
{
    private static readonly Logger Log = Logger.Instance;
    /// <summary>
    /// Create a storage adapter from the given credentials.
    /// </summary>
    public static IStorageAdapter Create(StorageCredentials credentials)
    {
        // Only the provider and pool are logged; the credentials themselves stay out of the log.
        Log.Agent($"[StorageFactory] Creating adapter: provider={credentials.Provider}, pool={credentials.PoolId}");

        // Provider matching ignores case; an unknown or empty value throws, which TestAsync turns
        // into a failed result.
        return credentials.Provider.ToLowerInvariant() switch
        {
            "local" => new LocalStorageAdapter(credentials),
            "network" => new NetworkStorageAdapter(credentials),
            // Restore definitions name S3 "aws".
            "s3" or "aws" => new S3StorageAdapter(credentials),
            "azure" => new AzureBlobAdapter(credentials),
            "gcs" => new GcsStorageAdapter(credentials),
            "msp_hosted" => new MspHostedAdapter(credentials),
            _ => throw new ArgumentException($"Unknown storage provider: {credentials.Provider}")
        };
    }

    /// <summary>
    /// Test storage connectivity using the appropriate adapter.
    /// Returns connectivity result with timing and available space.
    /// </summary>
    public static async Task<StorageTestResult> TestAsync(StorageCredentials credentials, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Creation sits inside the try so that bad credentials, such as a missing bucket or
            // path, become a failed result instead of an exception.
            var adapter = Create(credentials);
            // This requires every adapter to implement IAsyncDisposable; a network share is
            // disconnected after the test.
            await using (adapter)
            {
            var reachable = await adapter.TestConnectivityAsync(ct);
            // Elapsed time covers adapter creation and the connectivity check only; the free-space
            // query is not included.
            sw.Stop();

            if (!reachable)
                return new StorageTestResult(false, sw.ElapsedMilliseconds, -1, "Storage unreachable");

            var available = await adapter.GetAvailableSpaceAsync(ct);
            return new StorageTestResult(true, sw.ElapsedMilliseconds, available);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            Log.Error($"[StorageFactory] Test failed: {ex.Message}");
            return new StorageTestResult(false, sw.ElapsedMilliseconds, -1, ex.Message);
        }
    }
}
