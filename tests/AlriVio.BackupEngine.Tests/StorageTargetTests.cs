using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Storage;
using Azure.Storage;
using Azure.Storage.Blobs;
using Microsoft.Data.SqlClient;
using Xunit;

namespace AlriVio.BackupEngine.Tests;

/// <summary>Backups to the S3, Azure and hosted targets on local servers; the image and database jobs here.</summary>
public sealed partial class BackupEngineTests : IClassFixture<LocalServers>
{
    private readonly LocalServers _servers;

    /// <summary>
    /// As a class fixture, one LocalServers is shared by all tests in the class and disposed after
    /// the last one.
    /// </summary>
    public BackupEngineTests(LocalServers servers) => _servers = servers;

    [Fact]
    public async Task S3TargetWithEndpointAndRegionStoresOnTheLocalServerAndRestores()
    {
        // A PUT on the bucket path creates the bucket on the moto server.
        using (var http = new HttpClient())
            (await http.PutAsync($"{_servers.MotoUrl}/backups", null)).EnsureSuccessStatusCode();
        // A region beside the endpoint used to send the requests to AWS instead.
        object Config(string bucket) => new { bucket, endpoint = _servers.MotoUrl, region = "eu-central-1", accessKey = "test", secretKey = "test", pathPrefix = "tenant1" };
        await AssertTargetStoresAndRestores("s3", Config("backups"), Config("no-such-bucket"));
    }

    [Fact]
    public async Task AzureTargetStoresOnAzuriteAndRestores()
    {
        var (endpoint, account, key) = _servers.Azurite;
        // The container must exist before the backup writes to it.
        await new BlobContainerClient(new Uri($"{endpoint}/backups"), new StorageSharedKeyCredential(account, key)).CreateIfNotExistsAsync();
        object Config(string container) => new { container, accountName = account, accountKey = key, endpoint };
        await AssertTargetStoresAndRestores("azure", Config("backups"), Config("no-such-container"));
    }

    [Fact]
    public async Task HostedTargetStoresWithTheControlPlaneAndRestores()
    {
        var (url, agentId, token) = await _servers.ControlPlane;
        // The hosted adapter also needs the control plane's URL, the enrolled agent and its token,
        // so the factory is replaced.
        _createStorage = creds => new MspHostedAdapter(creds, url, agentId, _ => Task.FromResult(token));
        // null: this target has no missing-target connectivity check.
        await AssertTargetStoresAndRestores("msp_hosted", new { poolId = "pool-1", pathPrefix = "tenant1" }, null);

        // Another agent's token is refused.
        await using var refused = new MspHostedAdapter(new StorageCredentials { PoolId = "pool-1" }, url, "other-agent", _ => Task.FromResult(token));
        Assert.False(await refused.TestConnectivityAsync(default));
    }

    [Fact]
    public async Task LatestManifestIsTheNewestGenerationNotTheLastUpload()
    {
        using (var http = new HttpClient())
            (await http.PutAsync($"{_servers.MotoUrl}/generations", null)).EnsureSuccessStatusCode();
        UseTarget("s3", new { bucket = "generations", endpoint = _servers.MotoUrl, accessKey = "test", secretKey = "test" });
        await using var storage = Storage();
        var paths = new StoragePathBuilder(null);
        // Generations compare by their timestamp, not upload order: ...010 is newer than ...009.
        // job-1-b's later generation belongs to a different job and must not be picked for job-1.
        await storage.UploadManifestAsync(paths.ManifestKey("job-1", "20260101000000010"), "newest"u8.ToArray(), default);
        await storage.UploadManifestAsync(paths.ManifestKey("job-1", "20260101000000009"), "older"u8.ToArray(), default);
        await storage.UploadManifestAsync(paths.ManifestKey("job-1-b", "20260101000000011"), "another job"u8.ToArray(), default);
        Assert.Equal("newest", Encoding.UTF8.GetString(await storage.DownloadManifestAsync("job-1", default)));
    }

    [Fact]
    public async Task FullImageJobEndsInTheDiskInventorysOwnErrorHere()
    {
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => Backup("image-1", null, job => job.BackupType = "full_image"));
        Assert.Contains("BACKUP_FAILED", _messages.Single(m => m.Type == "ERROR").Json);
        // A failed job writes no manifest.
        Assert.False(Directory.Exists(Path.Combine(Target, "manifests")));
    }

    [Fact]
    public async Task DatabaseJobEndsInTheDumpersConnectionError()
    {
        // A listener that hangs up on every connection, as no SQL Server answers here.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // Accepts and closes each connection at once, so the client's connection fails; the loop
        // runs until the process ends.
        _ = Task.Run(async () => { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); });
        await Assert.ThrowsAsync<SqlException>(() => Backup("db-1", null, job =>
        {
            job.BackupType = "database";
            job.DatabaseCredentials = new DatabaseCredentials { Host = $"127.0.0.1,{port}", Username = "backup", Password = "x" };
            job.Databases = ["sales"];
        }));
        // The job reached the dumping phase before it failed.
        Assert.Contains(_messages, m => m.Type == "PHASE_CHANGE" && m.Json.Contains("dumping"));
        Assert.Contains("BACKUP_FAILED", _messages.Single(m => m.Type == "ERROR").Json);
    }

    private void UseTarget(string storageType, object config)
    {
        _storageType = storageType;
        _storageConfig = JsonSerializer.Serialize(config);
    }

    /// <summary>A backup stores its blocks and manifest on the target and restores from it; a missing bucket fails the connectivity test.</summary>
    private async Task AssertTargetStoresAndRestores(string storageType, object config, object? missing)
    {
        UseTarget(storageType, config);
        var files = WriteSourceFiles();
        var manifest = await Backup("job-1", null);
        await using (var storage = Storage())
        {
            Assert.True(await storage.TestConnectivityAsync(default));
            Assert.Equal(["job-1"], await storage.ListManifestsAsync(default));
            Assert.True(await storage.BlockExistsAsync(manifest.Entries.Single(e => e.Path == files["large"]).Blocks[0], default));
        }
        var restorePath = Path.Combine(_root, "restore");
        await Restore("job-1", restorePath, verifyOnly: false);
        foreach (var file in files.Values)
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(restorePath, file.TrimStart('/'))));
        if (missing is null) return;
        // A target that does not exist must make the connectivity test return false rather than
        // throw.
        await using var absent = _createStorage(StorageCredentials.FromJob(storageType, JsonSerializer.Serialize(missing)));
        Assert.False(await absent.TestConnectivityAsync(default));
    }
}
