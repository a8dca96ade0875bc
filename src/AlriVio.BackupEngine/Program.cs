using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriVio.BackupEngine.Models;
using AlriVio.BackupEngine.Pipeline;
using AlriVio.BackupEngine.Shared.Crypto;
using AlriVio.BackupEngine.Storage;

namespace AlriVio.BackupEngine;

/// <summary>
/// Engine start. The service runs it with --list-files-stdin, and long-running with --pipe
/// AlriVioBackup (PipeWorker; the auth token is the first line of stdin); --backup and --restore run one job
/// from a JSON file by hand and print each pipe message as a JSON line {type, payload}. Job JSON,
/// from the service or a file, has camelCase keys (restoreJobId, manifestJobId, ...) read
/// case-insensitively (JsonSerializerOptions.Web).
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "--list-files-stdin":
                using (var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8))
                await using (var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
                    return await ListFilesAsync(input, output, CancellationToken.None);
            case "--pipe" when args.Length > 1:
                return await new PipeWorker().RunAsync(args[1], Console.In.ReadLine()?.Trim() ?? "");
            case "--backup" when args.Length > 1:
                return await RunBackupAsync(await File.ReadAllTextAsync(args[1]));
            case "--restore" when args.Length > 1:
                return await RunRestoreAsync(await File.ReadAllTextAsync(args[1]));
            default:
                Console.Error.WriteLine("usage: AlriVio.BackupEngine --list-files-stdin | --pipe <name> | --backup <job.json> | --restore <restore.json>");
                return 2;
        }
    }

    /// <summary>
    /// Reads {source_id, encryption_key_b64, encrypted, storage} to the end of input, loads the
    /// latest manifest of source_id from the storage, and writes
    /// {"entries":[{path, size, modified, itemType, blockCount, hashFull}]}; on failure
    /// {"error", "message"} and exit code 1.
    /// </summary>
    public static async Task<int> ListFilesAsync(TextReader input, TextWriter output, CancellationToken ct)
    {
        try
        {
            var request = JsonSerializer.Deserialize<ListFilesRequest>(await input.ReadToEndAsync(ct), JsonSerializerOptions.Web);
            if (string.IsNullOrEmpty(request?.SourceId))
                throw new ArgumentException("source_id is required");
            await using var storage = StorageAdapterFactory.Create(request.Storage ?? new StorageCredentials());
            var manifest = await LoadManifestAsync(storage, request.SourceId, request.Encrypted ? request.EncryptionKeyB64 ?? "" : null, ct);
            await output.WriteAsync(JsonSerializer.Serialize(new
            {
                entries = manifest.Entries.Select(e => new
                {
                    path = e.Path,
                    size = e.Size,
                    modified = e.Modified ?? "",
                    itemType = "file",
                    blockCount = e.Blocks.Count,
                    hashFull = e.HashFull ?? ""
                })
            }));
            return 0;
        }
        catch (Exception ex)
        {
            var error = ex switch
            {
                JsonException or ArgumentException => "INVALID_REQUEST",
                FileNotFoundException or DirectoryNotFoundException => "MANIFEST_NOT_FOUND",
                CryptographicException or FormatException => "DECRYPT_FAILED",
                _ => "LIST_FILES_FAILED"
            };
            await output.WriteAsync(JsonSerializer.Serialize(new { error, message = ex.Message }));
            return 1;
        }
    }

    /// <summary>The job's latest manifest, AES-GCM-decrypted with the base64 key when one is given.</summary>
    internal static async Task<ManifestDocument> LoadManifestAsync(IStorageAdapter storage, string jobId, string? keyBase64, CancellationToken ct)
    {
        var payload = await storage.DownloadManifestAsync(jobId, ct);
        if (keyBase64 != null)
            payload = AesGcmCrypto.Decrypt(payload, Convert.FromBase64String(keyBase64));
        return JsonSerializer.Deserialize<ManifestDocument>(payload) ?? throw new InvalidDataException($"Manifest {jobId} is empty");
    }

    private sealed class ListFilesRequest
    {
        [JsonPropertyName("source_id")] public string? SourceId { get; set; }
        [JsonPropertyName("encryption_key_b64")] public string? EncryptionKeyB64 { get; set; }
        [JsonPropertyName("encrypted")] public bool Encrypted { get; set; }
        [JsonPropertyName("storage")] public StorageCredentials? Storage { get; set; }
    }

    private static async Task<int> RunBackupAsync(string jobJson)
    {
        var job = JsonSerializer.Deserialize<JobDefinition>(jobJson, JsonSerializerOptions.Web)!;
        await using var storage = StorageAdapterFactory.Create(StorageCredentials.FromJob(job.StorageType, job.StorageConfig));
        try
        {
            await new BackupJob(job, storage, PrintMessage, CancellationToken.None).RunAsync();
            return 0;
        }
        catch { return 1; } // reported as ERROR
    }

    private static async Task<int> RunRestoreAsync(string restoreJson)
    {
        var definition = JsonSerializer.Deserialize<RestoreJobDefinition>(restoreJson, JsonSerializerOptions.Web)!;
        await using var storage = StorageAdapterFactory.Create(StorageCredentials.FromJob(definition.StorageType, definition.StorageConfig));
        await using var restore = new RestoreJob(definition, storage, PrintMessage, CancellationToken.None);
        try
        {
            await restore.RunAsync();
            return restore.FilesFailed == 0 ? 0 : 1;
        }
        catch { return 1; } // reported as ERROR
    }

    private static void PrintMessage(string type, object payload) =>
        Console.WriteLine(JsonSerializer.Serialize(new { type, payload }, JsonSerializerOptions.Web));
}
