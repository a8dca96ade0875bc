/*
 * Supplies the process-wide canary key. GetOrCreate calls LoadOrGenerate once under a lock and
 * caches its result. LoadOrGenerate reads the protected blob at KeyPath, or writes a fresh random
 * 32-byte key when the blob is missing, unreadable or the wrong size.
 */
using System.Runtime.Versioning;
using AlriVio.Agent.Common.Security;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Holds the machine-bound 32-byte canary identity key (CSPRNG, DPAPI-protected).
/// Degrades gracefully to the agentId-derived key if DPAPI/disk is unavailable.
/// </summary>
public static class CanaryKeyStore
{
    private static readonly Logger Log = Logger.Instance;
    private static readonly object _lock = new();
    private static byte[]? _cached;

    internal static void ResetCacheForTests()
    {
        lock (_lock)
        {
            _cached = null;
        }
    }

    public static byte[] GetOrCreate(string? agentId)
    {
        lock (_lock)
        {
            // Whatever the first call returns, including the degraded key, is reused for the rest
            // of the process, and later agentId values are ignored until ResetCacheForTests clears
            // it.
            if (_cached != null) return _cached;
            _cached = LoadOrGenerate(agentId);
            return _cached;
        }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] LoadOrGenerate(string? agentId)
    {
        try
        {
            var path = KeyPath();
            var encProvider = new WindowsEncryptionProvider();

            if (File.Exists(path))
            {
                try
                {
                    var blob = File.ReadAllBytes(path);
                    var key = encProvider.Unprotect(blob);
                    // A blob of any other length is not deleted here; it falls through and is
                    // replaced by the overwriting move below.
                    if (key.Length == 32) return key;
                    Log.Warning("CanaryKeyStore: stored key wrong size — regenerating.");
                }
                catch (Exception ex)
                {
                    Log.Warning($"CanaryKeyStore: stored key unreadable ({ex.Message}) — regenerating machine-bound key.");
                    // Deletion is best-effort; if it fails, the overwriting move still replaces
                    // the file.
                    try { File.Delete(path); } catch { }
                }
            }

            // generate fresh 256-bit key, DPAPI-protected, atomic write
            var fresh = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // A failure to restrict the directory is ignored, so the key is still written.
            try { SecurityHelper.LockDirectoryToSystemAndAdmins(dir); } catch { }
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, encProvider.Protect(fresh));
            File.Move(tmp, path, overwrite: true);
            return fresh;
        }
        catch (Exception ex)
        {
            Log.Warning($"CanaryKeyStore: DPAPI/disk unavailable ({ex.Message}) — using degraded agentId-derived key.");
            // Any failure in path lookup, directory creation, protection or writing ends here.
            return CanaryNameGenerator.DeriveHmacKey(agentId);   // graceful degradation
        }
    }

    private static string KeyPath() =>
        System.IO.Path.Combine(Constants.StateDir, "canary-key.bin.dpapi");
}
