namespace AlriVio.Agent.Common.Platform;

/// <summary>
/// Decouples classes that read Windows registry keys from direct registry
/// access, so the access layer can be substituted.
/// </summary>
public interface IRegistryAccessor
{
    /// <summary>True when the subkey path resolves to an existing key.</summary>
    bool SubKeyExists(string path);

    /// <summary>
    /// All direct child key names under <paramref name="path"/>.
    /// </summary>
    IReadOnlyCollection<string> EnumerateSubKeyNames(string path);

    /// <summary>Reads a single value, or null when the key/value doesn't exist.</summary>
    object? GetValue(string path, string valueName);

    /// <summary>
    /// Reads every value under <paramref name="path"/> as a name → value
    /// dictionary.
    /// </summary>
    IReadOnlyDictionary<string, object?> GetAllValues(string path);
}
