/*
 * Reads the Windows registry through paths that start with "HKLM\" or "HKCU\": ParseHive turns the
 * prefix into a base key, and each method opens the subkey read-only and disposes it before
 * returning. An unknown hive or a missing key yields false, an empty collection or null.
 */
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Platform;

public sealed class Win32RegistryAccessor : IRegistryAccessor
{
    public bool SubKeyExists(string path)
    {
        var (baseKey, subPath) = ParseHive(path);
        if (baseKey == null) return false;
        using var key = baseKey.OpenSubKey(subPath);
        return key != null;
    }

    public IReadOnlyCollection<string> EnumerateSubKeyNames(string path)
    {
        var (baseKey, subPath) = ParseHive(path);
        if (baseKey == null) return [];
        using var key = baseKey.OpenSubKey(subPath);
        return key?.GetSubKeyNames() ?? [];
    }

    public object? GetValue(string path, string valueName)
    {
        var (baseKey, subPath) = ParseHive(path);
        if (baseKey == null) return null;
        using var key = baseKey.OpenSubKey(subPath);
        return key?.GetValue(valueName);
    }

    public IReadOnlyDictionary<string, object> GetAllValues(string path)
    {
        var (baseKey, subPath) = ParseHive(path);
        if (baseKey == null) return new Dictionary<string, object>();
        using var key = baseKey.OpenSubKey(subPath);
        if (key == null) return new Dictionary<string, object>();
        // Value names compare case-insensitively, matching how the registry treats them; a value
        // that reads back as null is left out.
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name);
            if (value != null) result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// "hklm\SOFTWARE\X" gives (LocalMachine, "SOFTWARE\X") because the prefix check ignores case,
    /// while "HKEY_LOCAL_MACHINE\X" gives a null base key.
    /// </summary>
    private static (RegistryKey? baseKey, string subPath) ParseHive(string path)
    {
        if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
            return (Registry.LocalMachine, path[@"HKLM\".Length..]);
        if (path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
            return (Registry.CurrentUser, path[@"HKCU\".Length..]);
        // Paths without a known hive prefix resolve to no base key.
        return (null, path);
    }
}
