// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which exists only on Windows.
// The Linux build of src/AlriVio.Agent.Common references this project instead of the package (see
// the README). It keeps the package's API for the members the agent calls and encrypts
// with AES-256-GCM under a machine key file it creates, readable by root only, in the agent's data
// folder (CommonApplicationData/AlriVio/dpapi-machine.key). It is not DPAPI and not meant to be.

namespace System.Security.Cryptography;

/// <summary>The scopes of the DPAPI API. Here the scope is bound into the ciphertext, as DPAPI binds it.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

/// <summary>
/// Protect/Unprotect with the DPAPI signatures. Output: version byte, 12-byte nonce, 16-byte tag,
/// ciphertext. The optional entropy and the scope are authenticated with it, so Unprotect with other
/// entropy, another scope, another machine key or altered bytes throws CryptographicException.
/// </summary>
public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12, TagSize = 16, HeaderSize = 1 + NonceSize + TagSize;
    private static readonly Lazy<byte[]> MachineKey = new(LoadOrCreateKey);

    /// <summary>Path of the machine key file.</summary>
    public static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlriVio", "dpapi-machine.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[HeaderSize + userData.Length];
        output[0] = Version;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(HeaderSize), output.AsSpan(1 + NonceSize, TagSize),
            AssociatedData(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < HeaderSize || encryptedData[0] != Version)
            throw new CryptographicException("The data is not a protected blob of this machine.");
        var plaintext = new byte[encryptedData.Length - HeaderSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(HeaderSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), plaintext, AssociatedData(optionalEntropy, scope));
        return plaintext;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope)
        => [(byte)scope, .. entropy ?? []];

    /// <summary>The key, read once; a key that can't be read or made surfaces as CryptographicException, as DPAPI fails.</summary>
    private static byte[] Key()
    {
        try { return MachineKey.Value; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new CryptographicException($"Machine key {KeyPath} unavailable: {e.Message}", e);
        }
    }

    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyPath)) return ReadKey();
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        // Written under a temporary name and moved into place, so a process starting at the same
        // moment reads either no key or the whole of the first one.
        var temp = KeyPath + "." + Guid.NewGuid().ToString("N");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var fs = new FileStream(temp, options)) fs.Write(RandomNumberGenerator.GetBytes(32));
        try { File.Move(temp, KeyPath, overwrite: false); }
        catch (IOException) when (File.Exists(KeyPath)) { File.Delete(temp); }
        return ReadKey();
    }

    private static byte[] ReadKey()
    {
        var key = File.ReadAllBytes(KeyPath);
        return key.Length == 32 ? key : throw new CryptographicException($"Machine key {KeyPath} is not 32 bytes.");
    }
}
