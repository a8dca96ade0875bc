namespace AlriVio.Agent.Updater.Config;

/// <summary>
/// Base-URL → manifest-URL helpers. The Windows updater builds the Windows
/// manifest path <c>/remote/agent/manifest/windows</c> from a base URL.
/// </summary>
public static class ManifestUrl
{
    /// <summary>Path the cloud serves the per-OS manifest on for Windows.</summary>
    public const string WindowsManifestPath = "/remote/agent/manifest/windows";

    /// <summary>File under <c>%ProgramData%\AlriVio\state\</c> holding the control-plane base URL.</summary>
    public const string StateFileName = "control-plane-url.txt";

    /// <summary>
    /// Structural validation for an update-manifest URL: must parse as an
    /// absolute http(s) URI with a non-empty host.
    /// </summary>
    public static bool IsValid(string? value)
    {
        // Null, empty or whitespace-only input is invalid.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        // Require an explicit scheme; scheme-less values are rejected.
        if (!trimmed.Contains("://")) return false;
        // The "://" check keeps strings like "host:443/path" from parsing as a URI with an
        // arbitrary scheme.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var u)) return false;
        // Only plain http and https are accepted; schemes such as file or ftp are rejected.
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        return !string.IsNullOrEmpty(u.Host);
    }

    /// <summary>
    /// Builds <c>{base}</c> + <see cref="WindowsManifestPath"/> for a validated
    /// base URL (trailing slashes stripped). Returns null on invalid input.
    /// </summary>
    public static string? BuildWindowsFromBase(string? baseUrl)
    {
        if (!IsValid(baseUrl)) return null;
        return baseUrl!.Trim().TrimEnd('/') + WindowsManifestPath;
    }
}
