namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// Object keys on a target, always with '/': {prefix}/blocks/{hash}.enc and
/// {prefix}/manifests/{jobId}-{generation}.json.enc. The generation has no '-' and sorts
/// lexically, so the job id is everything before the last '-'.
/// </summary>
public sealed class StoragePathBuilder
{
    private const string ManifestSuffix = ".json.enc";
    private readonly string _root;

    public StoragePathBuilder(string? prefix)
    {
        var trimmed = (prefix ?? "").Replace('\\', '/').Trim('/');
        _root = trimmed.Length == 0 ? "" : trimmed + "/";
    }

    public string ManifestsPrefix => _root + "manifests/";

    public string BlockKey(string blockHash) => $"{_root}blocks/{blockHash}.enc";

    public string ManifestKey(string jobId, string generation) => $"{ManifestsPrefix}{jobId}-{generation}{ManifestSuffix}";

    /// <summary>A key as a path under a folder root, with the platform's separator.</summary>
    public static string ToLocalPath(string root, string key) =>
        Path.Combine(root, key.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The job's latest manifest among keys or file names: the highest generation (generations are
    /// fixed-width and sort by name; upload times can tie), or null when the job has none.
    /// </summary>
    public static string? LatestManifest(IEnumerable<string> keysOrFileNames, string jobId) =>
        keysOrFileNames.Where(k => ExtractJobId(k) == jobId).Max(StringComparer.Ordinal);

    /// <summary>The job id of a manifest key or file name, or null when it is not a manifest.</summary>
    public static string? ExtractJobId(string keyOrFileName)
    {
        var name = keyOrFileName[(keyOrFileName.LastIndexOfAny(['/', '\\']) + 1)..];
        if (!name.EndsWith(ManifestSuffix, StringComparison.OrdinalIgnoreCase)) return null;
        var dash = name.LastIndexOf('-');
        return dash > 0 ? name[..dash] : null;
    }
}
