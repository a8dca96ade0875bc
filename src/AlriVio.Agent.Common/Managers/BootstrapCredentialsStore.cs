using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Security;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Encrypted on-disk store for the bootstrap identity.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BootstrapCredentialsStore
{
    private static readonly AlriVio.Agent.Common.Security.WindowsEncryptionProvider Encryption = new();
    private readonly string _path;
    private readonly string _tmpPath;

    public BootstrapCredentialsStore(string path)
    {
        _path = path;
        _tmpPath = path + ".tmp";
    }

    public Task SaveAsync(BootstrapIdentity identity)
    {
        // Assumes the path has a directory part; a bare file name makes GetDirectoryName return an
        // empty string and this call throw.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(identity);
        var protected_ = Encryption.Protect(json);
        // Writes in place, so a crash mid-write can leave a truncated file; LoadAsync then returns
        // null and a re-enroll follows.
        File.WriteAllBytes(_path, protected_);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Atomically replaces the credential store with a new identity, so a crash
    /// mid-write can never leave a half-formed file — either the old store is
    /// intact or the new one is fully committed.
    /// </summary>
    public Task AtomicReplaceAsync(BootstrapIdentity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json        = JsonSerializer.SerializeToUtf8Bytes(identity);
        var protectedB  = Encryption.Protect(json);
        // A second writer sharing this store's temp path would race on the file, so callers must
        // not run two replaces at once.
        File.WriteAllBytes(_tmpPath, protectedB);
        // The rename replaces the target in one step, so readers see either the old file or the
        // new one.
        File.Move(_tmpPath, _path, overwrite: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every failure path returns null instead of throwing, so callers cannot tell a missing store
    /// from a corrupt one.
    /// </summary>
    public Task<BootstrapIdentity?> LoadAsync()
    {
        if (!File.Exists(_path))
            return Task.FromResult<BootstrapIdentity?>(null);
        byte[] data;
        try
        {
            data = File.ReadAllBytes(_path);
        }
        catch (Exception ex)
        {
            // Logging is wrapped so a logger fault cannot turn a recoverable read failure into an
            // exception.
            try { Logger.Instance.Error("BootstrapCredentialsStore: read failed: " + ex.Message); } catch { }
            return Task.FromResult<BootstrapIdentity?>(null);
        }
        byte[] unprotected;
        try
        {
            unprotected = Encryption.Unprotect(data);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // DPAPI failure — corrupt or cross-machine. Log with context and treat
            // as absent so the caller re-enrolls rather than crashing.
            try { Logger.Instance.Error("BootstrapCredentialsStore: DPAPI unprotect failed — re-enroll needed (" + ex.Message + ")"); } catch { }
            return Task.FromResult<BootstrapIdentity?>(null);
        }
        try
        {
            var id = JsonSerializer.Deserialize<BootstrapIdentity>(unprotected);
            return Task.FromResult(id);
        }
        catch (Exception ex)
        {
            try { Logger.Instance.Error("BootstrapCredentialsStore: JSON deserialize failed: " + ex.Message); } catch { }
            return Task.FromResult<BootstrapIdentity?>(null);
        }
    }

    /// <summary>Deletes the store and any leftover temp file.</summary>
    public void Delete()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        try { if (File.Exists(_tmpPath)) File.Delete(_tmpPath); } catch { }
    }
}
