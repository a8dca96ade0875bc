/*
 * Checks a version manifest endpoint for a newer agent build and installs it. CheckAsync fetches
 * the manifest for the configured platform on the stable channel. It reports an update only when
 * Compare ranks the manifest version above the running one, and any failure counts as no update.
 * ApplyAsync validates the manifest's version and extension, streams the installer to a unique
 * temp file, checks its SHA-256 against the manifest and hands the file to the platform launcher.
 * The temp file is deleted unless the launcher reports that it started, since a running installer
 * still needs it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Update;

/// <summary>
/// Auto-update: queries the manifest endpoint, downloads the platform installer
/// to a temp path, SHA-256-verifies it, invokes the platform-specific installer
/// launcher, and lets the daemon exit so the service manager restarts it into the
/// new build.
/// </summary>
public sealed class AutoUpdater : IDisposable
{
    /// <summary>
    /// Version and extension both become part of the temp file name, and these patterns admit no
    /// path separators or spaces, so the name stays inside the temp directory.
    /// </summary>
    private static readonly Regex SafeVersionRegex = new("^[A-Za-z0-9._\\-+]+$", RegexOptions.Compiled);
    private static readonly Regex SafeExtensionRegex = new("^[A-Za-z0-9]+$", RegexOptions.Compiled);

    private readonly ApiClient _api;
    private readonly IPlatformLogger _logger;
    private readonly IInstallerLauncher _launcher;
    private readonly string _currentVersion;
    private readonly string _platformOsType;
    private readonly HttpClient _http;
    /// <summary>
    /// A separate client with a 15-minute timeout serves installer downloads; it is created and
    /// disposed here, while the injected _http used for the manifest is left to the caller.
    /// </summary>
    private readonly HttpClient _downloadHttp = new() { Timeout = TimeSpan.FromMinutes(15) };

    public AutoUpdater(
        ApiClient api,
        IPlatformLogger logger,
        IInstallerLauncher launcher,
        string currentVersion,
        string platformOsType,
        HttpClient http)
    {
        _api = api;
        _logger = logger;
        _launcher = launcher;
        _currentVersion = currentVersion;
        _platformOsType = platformOsType;
        _http = http;
    }

    public void Dispose()
    {
        _downloadHttp.Dispose();
    }

    /// <summary>Queries the manifest endpoint and returns the available update (or none).</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            var path = $"/remote/agents/version?platform={Uri.EscapeDataString(_platformOsType)}&channel=stable";
            using var resp = await _http.GetAsync(new Uri(_api.BaseUrl + path.TrimStart('/')), ct).ConfigureAwait(false);
            // A non-success status and a null manifest both mean no update rather than an error.
            if (!resp.IsSuccessStatusCode)
            {
                return UpdateCheckResult.None();
            }

            var manifest = await resp.Content.ReadFromJsonAsync<UpdateManifest>(cancellationToken: ct).ConfigureAwait(false);
            if (manifest is null)
            {
                return UpdateCheckResult.None();
            }

            // An equal or lower manifest version gives None; e.g. manifest 1.10.0 against running
            // 1.9.3 gives an update.
            return Compare(manifest.Version, _currentVersion) <= 0
                ? UpdateCheckResult.None()
                : UpdateCheckResult.Available(manifest);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and turned into no update.
            _logger.Warning("update", "version check failed", ex);
            return UpdateCheckResult.None();
        }
    }

    /// <summary>
    /// Downloads, verifies and hands the installer off to the platform launcher.
    /// Returns true if the installer was started (daemon should exit).
    /// </summary>
    public async Task<bool> ApplyAsync(UpdateManifest manifest, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(manifest.Version) || !SafeVersionRegex.IsMatch(manifest.Version))
        {
            _logger.Error("update", $"refusing apply — invalid manifest version '{manifest.Version}'");
            return false;
        }

        if (string.IsNullOrWhiteSpace(manifest.InstallerExtension) || !SafeExtensionRegex.IsMatch(manifest.InstallerExtension))
        {
            _logger.Error("update", $"refusing apply — invalid manifest extension '{manifest.InstallerExtension}'");
            return false;
        }

        // The GUID makes the name unique, so FileMode.CreateNew does not collide with files left
        // by earlier attempts.
        var tempPath = Path.Combine(Path.GetTempPath(), $"alrivio-agent-{manifest.Version}-{Guid.NewGuid():N}.{manifest.InstallerExtension}");
        var launched = false;
        try
        {
            // Both streams are closed when this block ends, so the hash below reads the complete
            // written file.
            await using (var resp = await _downloadHttp.GetStreamAsync(manifest.DownloadUrl, ct).ConfigureAwait(false))
            await using (var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await resp.CopyToAsync(file, ct).ConfigureAwait(false);
            }

            var actualSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(tempPath))).ToLowerInvariant();
            // Both sides are lowercased, so the case of the hex digits in the manifest does not
            // matter.
            if (!string.Equals(actualSha, manifest.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
            {
                _logger.Error("update", $"checksum mismatch: expected={manifest.Sha256} actual={actualSha}");
                return false;
            }

            _logger.Info("update", $"installer verified, launching ({tempPath})");
            // launched becomes true only when the launcher reports a start, and the finally block
            // relies on it to keep the file.
            launched = await _launcher.LaunchAsync(tempPath, manifest, ct).ConfigureAwait(false);
            return launched;
        }
        catch (Exception ex)
        {
            _logger.Error("update", "apply failed", ex);
            return false;
        }
        finally
        {
            // best effort — a launched installer still needs the file, so keep it then
            if (!launched)
            {
                try { File.Delete(tempPath); } catch { /* ignore */ }
            }
        }
    }

    /// <summary>Semantic-style version comparison; non-numeric parts count as zero.</summary>
    public static int Compare(string a, string b)
    {
        // Missing and non-numeric parts count as 0; e.g. "1.2.0-beta" against "1.2.0" compares
        // 1,2,0,0 with 1,2,0,0 and returns 0, so a prerelease is not newer.
        var aParts = a.Split('.', '+', '-');
        var bParts = b.Split('.', '+', '-');
        for (var i = 0; i < Math.Max(aParts.Length, bParts.Length); i++)
        {
            var ai = i < aParts.Length && int.TryParse(aParts[i], out var ap) ? ap : 0;
            var bi = i < bParts.Length && int.TryParse(bParts[i], out var bp) ? bp : 0;
            if (ai != bi)
            {
                return ai.CompareTo(bi);
            }
        }

        return 0;
    }
}

/// <summary>Response shape of GET /remote/agents/version.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; init; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    /// <summary>
    /// When the field is absent from the JSON, the extension stays "pkg".
    /// </summary>
    [JsonPropertyName("installerExtension")]
    public string InstallerExtension { get; init; } = "pkg";

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; init; }

    [JsonPropertyName("requiresReboot")]
    public bool RequiresReboot { get; init; }
}

/// <summary>
/// HasUpdate is true only through Available, which always carries a manifest.
/// </summary>
public sealed record UpdateCheckResult(bool HasUpdate, UpdateManifest? Manifest)
{
    public static UpdateCheckResult None() => new(false, null);
    public static UpdateCheckResult Available(UpdateManifest m) => new(true, m);
}
