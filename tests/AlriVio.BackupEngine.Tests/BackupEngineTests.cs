using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Pipeline;
using AlriVio.BackupEngine.Shared.Crypto;
using AlriVio.BackupEngine.Storage;
using Xunit;

namespace AlriVio.BackupEngine.Tests;

public sealed partial class BackupEngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp root, keys and message
    /// list.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("engine-test-").FullName;
    private readonly string _blockKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly string _manifestKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly List<(string Type, string Json)> _messages = new();

    private string Src => Path.Combine(_root, "src");
    private string Target => Path.Combine(_root, "target");
    // The target: the local folder Target unless a test names another (UseTarget).
    private string _storageType = "local";
    private string? _storageConfig;
    /// <summary>
    /// Replaceable so the hosted-target test can build an adapter that also needs a URL, agent and
    /// token.
    /// </summary>
    private Func<StorageCredentials, IStorageAdapter> _createStorage = StorageAdapterFactory.Create;
    private string StorageConfig => _storageConfig ?? JsonSerializer.Serialize(new { localPath = Target });
    private IStorageAdapter Storage() => _createStorage(StorageCredentials.FromJob(_storageType, StorageConfig));

    public void Dispose()
    {
        // Read-only files, such as the one a test marks, would make the recursive delete fail on
        // Windows, so attributes are reset first.
        foreach (var f in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task ChunkedBlocksCompressAndEncryptToWhatAesGcmAndBrotliReadBack()
    {
        var profile = ContentProfile.ForBackupType("file_folder");
        // Seeded data keeps the chunk boundaries the same from run to run.
        var data = new byte[3 * 1024 * 1024];
        new Random(7).NextBytes(data);
        var encryptor = new Encryptor("server_managed", _blockKey, null, useAad: true);
        var compressor = new Compressor(true);
        var blocks = await Chunk(data, profile);
        var restored = new MemoryStream();
        foreach (var block in blocks)
        {
            Assert.InRange(block.OriginalSize, 1, profile.MaxChunkSize);
            // Compress before encrypt; reading back reverses this, decrypting first and then
            // Brotli-decompressing.
            compressor.Compress(block);
            encryptor.Encrypt(block);
            Assert.Equal(block.Data.Length, block.EncryptedSize);
            var plain = AesGcmCrypto.Decrypt(block.Data, encryptor.BlockKey!, AesGcmCrypto.ExtractAadFromHash(block.Hash));
            using var brotli = new BrotliStream(new MemoryStream(plain), CompressionMode.Decompress);
            brotli.CopyTo(restored);
            // Bound to its own hash: under another block's hash it does not authenticate.
            Assert.ThrowsAny<CryptographicException>(() => AesGcmCrypto.Decrypt(block.Data, encryptor.BlockKey!, AesGcmCrypto.ExtractAadFromHash(new string('0', 64))));
        }
        Assert.Equal(data, restored.ToArray());

        // Cuts follow the content: bytes inserted at the front leave the later blocks as they were.
        var shifted = await Chunk([.. new byte[1000], .. data], profile);
        // Only the last block is compared: the cuts near the inserted bytes may move, but
        // content-defined cuts line up again before the end.
        Assert.Contains(blocks[^1].Hash, shifted.Select(b => b.Hash));
    }

    [Fact]
    public async Task BackupOfAFolderRestoresAndVerifies()
    {
        var files = WriteSourceFiles();
        // Marked read-only so the restore is shown to carry the attribute over.
        File.SetAttributes(files["small"], FileAttributes.ReadOnly);
        var manifest = await Backup("job-1", null);
        Assert.Equal(3, manifest.Entries.Count);

        var restorePath = Path.Combine(_root, "restore");
        await Restore("job-1", restorePath, verifyOnly: false);
        foreach (var file in files.Values)
        {
            // The source's absolute path is recreated under restorePath without leading separators
            // or ':', e.g. "C:\src\a.txt" becomes restorePath\C\src\a.txt and "/tmp/src/a.txt"
            // becomes restorePath/tmp/src/a.txt.
            var restored = Path.Combine(restorePath, file.TrimStart('/', '\\').Replace(":", ""));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(restored));
            Assert.Equal(File.GetLastWriteTimeUtc(file), File.GetLastWriteTimeUtc(restored));
            Assert.Equal(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly), File.GetAttributes(restored).HasFlag(FileAttributes.ReadOnly));
        }
        Assert.Contains(_messages, m => m.Type == "JOB_COMPLETE" && m.Json.Contains("\"filesRestored\":3") && m.Json.Contains("\"success\":true"));

        await Restore("job-1", restorePath, verifyOnly: true);
        Assert.Contains(_messages, m => m.Type == "VERIFY_RESULT" && m.Json.Contains("\"filesChecked\":3") && m.Json.Contains("\"success\":true"));
    }

    [Fact]
    public async Task SecondBackupUploadsOnlyTheChangedBlocks()
    {
        var files = WriteSourceFiles();
        var first = await Backup("job-1", null);
        // The first backup has nothing to dedupe against, so every block is new.
        Assert.Equal(first.Stats!.BlocksTotal, first.Stats.NewBlocks);

        File.AppendAllText(files["small"], " and more");
        var second = await Backup("job-2", "job-1");
        // Unchanged files keep the parent's blocks; the changed one is chunked again and its
        // single block is new.
        Assert.Equal(1, second.Stats!.NewBlocks);
        // Same block hashes, in the same order.
        Assert.Equal(first.Entries.Single(e => e.Path == files["large"]).Blocks, second.Entries.Single(e => e.Path == files["large"]).Blocks);

        // Without a parent every file is read again, and every block is found in the index.
        var third = await Backup("job-3", null);
        Assert.Equal(0, third.Stats!.NewBlocks);
        Assert.Equal(third.Stats.BlocksTotal, third.Stats.DedupHits);

        var restorePath = Path.Combine(_root, "restore");
        await Restore("job-2", restorePath, verifyOnly: false);
        Assert.Equal(File.ReadAllText(files["small"]), File.ReadAllText(Path.Combine(restorePath, files["small"].TrimStart('/', '\\').Replace(":", ""))));
    }

    [Fact]
    public async Task CancelledUploadOfAStoredBlockLeavesItWhole()
    {
        await using var storage = Storage();
        var hash = new string('a', 64);
        // 12 is the byte length of "stored block".
        await storage.UploadBlockAsync(hash, new MemoryStream("stored block"u8.ToArray()), 12, default);
        // The same block sent again (as after a lost index), cancelled during the copy.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            storage.UploadBlockAsync(hash, new MemoryStream("stored block"u8.ToArray()), 12, new CancellationToken(true)));
        using var reader = new StreamReader(await storage.DownloadBlockAsync(hash, default));
        Assert.Equal("stored block", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task ListFilesStdinPrintsTheManifestEntries()
    {
        var files = WriteSourceFiles();
        await Backup("job-1", null);

        // The list-files stdin request uses snake_case keys and "provider" rather than the job's
        // storageType.
        var (code, output) = await ListFiles(new { source_id = "job-1", encryption_key_b64 = _manifestKey, encrypted = true, storage = new { provider = "local", localPath = Target } });
        Assert.Equal(0, code);
        var entries = output.RootElement.GetProperty("entries").EnumerateArray().ToDictionary(e => e.GetProperty("path").GetString()!);
        Assert.Equal(3, entries.Count);
        var large = entries[files["large"]];
        Assert.Equal(new FileInfo(files["large"]).Length, large.GetProperty("size").GetInt64());
        Assert.True(large.GetProperty("blockCount").GetInt32() > 1);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(files["large"]))).ToLowerInvariant(), large.GetProperty("hashFull").GetString());
        // An empty file is listed with no blocks.
        Assert.Equal(0, entries[files["empty"]].GetProperty("blockCount").GetInt32());
    }

    [Fact]
    public async Task MissingManifestOrSourceFolderEndsInTheEnginesOwnError()
    {
        // Failures exit with code 1 and put the engine's error code in the JSON output.
        var (code, output) = await ListFiles(new { source_id = "no-such-job", encrypted = false, storage = new { provider = "local", localPath = Target } });
        Assert.Equal(1, code);
        Assert.Equal("MANIFEST_NOT_FOUND", output.RootElement.GetProperty("error").GetString());

        (code, output) = await ListFiles(new { source_id = "job-1", storage = new { provider = "ftp" } });
        Assert.Equal(1, code);
        Assert.Equal("INVALID_REQUEST", output.RootElement.GetProperty("error").GetString());

        // This test never writes Src, so the source folder is missing; the job reports an ERROR
        // message and then rethrows.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Backup("job-1", null));
        var error = _messages.Single(m => m.Type == "ERROR").Json;
        Assert.Contains("BACKUP_FAILED", error);
        Assert.Contains("Source folder not found", error);
    }

    private Dictionary<string, string> WriteSourceFiles()
    {
        var files = new Dictionary<string, string>
        {
            ["large"] = Path.Combine(Src, "large.bin"),
            ["empty"] = Path.Combine(Src, "empty.txt"),
            ["small"] = Path.Combine(Src, "a", "b", "nested.txt"),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(files["small"])!);
        File.WriteAllBytes(files["large"], RandomNumberGenerator.GetBytes(3 * 1024 * 1024 + 12345));
        File.WriteAllBytes(files["empty"], []);
        File.WriteAllText(files["small"], "nested file");
        return files;
    }

    /// <summary>
    /// edit lets a test change the job definition, such as its backup type, before it runs.
    /// </summary>
    private async Task<ManifestModel> Backup(string jobId, string? parentJobId, Action<JobDefinition>? edit = null)
    {
        var job = new JobDefinition
        {
            JobId = jobId,
            PlanId = "plan-1",
            ParentJobId = parentJobId,
            SourcePaths = [Src],
            BlockEncryptionKey = _blockKey,
            ManifestEncryptionKey = _manifestKey,
            StorageType = _storageType,
            StorageConfig = StorageConfig
        };
        edit?.Invoke(job);
        await using var storage = Storage();
        // The state directory sits under the test root so job state never mixes with the machine's
        // own.
        return (await new BackupJob(job, storage, Record, CancellationToken.None, stateDir: Path.Combine(_root, "state")).RunAsync())!;
    }

    private async Task Restore(string jobId, string restorePath, bool verifyOnly)
    {
        // The service's camelCase form.
        var definition = JsonSerializer.Deserialize<RestoreJobDefinition>(JsonSerializer.Serialize(new
        {
            restoreJobId = "restore-" + jobId,
            manifestJobId = jobId,
            storageType = _storageType,
            storageConfig = StorageConfig,
            restorePath,
            verifyOnly,
            manifestEncryptionKey = _manifestKey
        }), JsonSerializerOptions.Web)!;
        await using var storage = Storage();
        await using var restore = new RestoreJob(definition, storage, Record, CancellationToken.None);
        await restore.RunAsync();
    }

    private static async Task<(int, JsonDocument)> ListFiles(object request)
    {
        var output = new StringWriter();
        var code = await Program.ListFilesAsync(new StringReader(JsonSerializer.Serialize(request)), output, CancellationToken.None);
        return (code, JsonDocument.Parse(output.ToString()));
    }

    private static async Task<List<BlockData>> Chunk(byte[] data, ContentProfile profile)
    {
        var blocks = new List<BlockData>();
        await foreach (var block in new CDCChunker(profile).ChunkAsync(new MemoryStream(data), "/x"))
            blocks.Add(block);
        return blocks;
    }

    private void Record(string type, object payload)
    {
        // Locked because the jobs may call Record from more than one thread.
        lock (_messages) _messages.Add((type, JsonSerializer.Serialize(payload)));
    }
}
