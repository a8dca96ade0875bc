using System.Text.Json;

namespace AlriVio.BackupEngine.Models;

/// <summary>
/// Where a backup target lives and how to reach it, as the server sends it (the JSON keys are the
/// property names in camelCase). <see cref="Provider"/> picks the adapter in StorageAdapterFactory.
/// </summary>
public sealed class StorageCredentials
{
    public string Provider { get; set; } = "";
    public string? PoolId { get; set; }
    /// <summary>Folder inside the target under which blocks/ and manifests/ are kept.</summary>
    public string? PathPrefix { get; set; }
    /// <summary>Root folder of a "local" target.</summary>
    public string? LocalPath { get; set; }
    public string? UncPath { get; set; }
    public string? UncUsername { get; set; }
    public string? UncPassword { get; set; }
    public string? Bucket { get; set; }
    public string? Endpoint { get; set; }
    public string? Region { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    /// <summary>Azure: the blob container, and either the account's connection string or its name and key (Endpoint, when set, is the blob service URL).</summary>
    public string? Container { get; set; }
    public string? ConnectionString { get; set; }
    public string? AccountName { get; set; }
    public string? AccountKey { get; set; }
    /// <summary>GCS: the service account key (JSON text); Bucket names the bucket.</summary>
    public string? ServiceAccountJson { get; set; }

    /// <summary>
    /// The credentials of a job's storageType and storageConfig (JSON text); storageType names
    /// the provider when the config does not.
    /// </summary>
    public static StorageCredentials FromJob(string? storageType, string? storageConfig)
    {
        var creds = string.IsNullOrEmpty(storageConfig)
            ? new StorageCredentials()
            : JsonSerializer.Deserialize<StorageCredentials>(storageConfig, JsonSerializerOptions.Web) ?? new StorageCredentials();
        if (string.IsNullOrEmpty(creds.Provider)) creds.Provider = storageType ?? "";
        return creds;
    }
}

/// <summary>SQL Server connection for database backups; a null Username means integrated auth.</summary>
public sealed class DatabaseCredentials
{
    public string Host { get; set; } = "localhost";
    public List<string>? Instances { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}
