using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;
using AlriVio.BackupEngine.Models;

namespace AlriVio.BackupEngine.Storage;

/// <summary>
/// Storage the MSP hosts behind its control plane, reached as this agent with its access token
/// (Bearer), under {cp}/remote/agents/{agentId}/storage, with ?poolId= when the target names a pool:
///   GET  storage                      {poolId, availableBytes}   (connectivity and free space)
///   PUT  storage/objects/{key}        the object's bytes
///   HEAD storage/objects/{key}        200, or 404 when absent
///   GET  storage/objects/{key}        the object's bytes, or 404
///   GET  storage/objects?prefix=...   {keys: [...]}
/// Keys are StoragePathBuilder's ({prefix}/blocks/{hash}.enc, {prefix}/manifests/{jobId}-{gen}.json.enc).
/// </summary>
public sealed class MspHostedAdapter : IStorageAdapter
{
    private readonly Logger _log = Logger.Instance;
    /// <summary>
    /// The timeout covers each whole request, including a full block upload or download.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly string _base;
    private readonly string _pool;
    private readonly StoragePathBuilder _paths;
    private readonly Func<CancellationToken, Task<string>> _getAccessToken;
    /// <summary>
    /// Cached task: every request shares one token fetch, the token is not renewed for the
    /// adapter's lifetime, and a failed or canceled fetch is rethrown by every later request.
    /// </summary>
    private Task<string>? _accessToken;

    /// <summary>
    /// An agent without a stored enrollment cannot construct this adapter.
    /// </summary>
    public MspHostedAdapter(StorageCredentials creds)
        : this(creds, CredentialStore.GetControlPlaneUrl(),
            CredentialStore.Load() ?? throw new InvalidOperationException("Hosted storage needs the agent's enrollment"))
    {
    }

    private MspHostedAdapter(StorageCredentials creds, string controlPlaneUrl, AgentIdentity identity)
        : this(creds, controlPlaneUrl, identity.AgentId, ct => AgentAccessTokenAsync(controlPlaneUrl, identity, ct))
    {
    }

    /// <param name="getAccessToken">Called once, at the first request.</param>
    internal MspHostedAdapter(StorageCredentials creds, string controlPlaneUrl, string agentId, Func<CancellationToken, Task<string>> getAccessToken)
    {
        _base = $"{controlPlaneUrl.TrimEnd('/')}/remote/agents/{Uri.EscapeDataString(agentId)}/storage";
        // Built once; empty means requests carry no pool parameter.
        _pool = string.IsNullOrEmpty(creds.PoolId) ? "" : "poolId=" + Uri.EscapeDataString(creds.PoolId);
        _paths = new StoragePathBuilder(creds.PathPrefix);
        _getAccessToken = getAccessToken;
    }

    /// <summary>
    /// A fresh access token as the service gets one (from the bootstrap credential), or the
    /// enrollment's token when the agent has no bootstrap credential.
    /// </summary>
    private static async Task<string> AgentAccessTokenAsync(string controlPlaneUrl, AgentIdentity identity, CancellationToken ct)
    {
        // Loaded at the first request, not at construction.
        var bootstrap = await new BootstrapCredentialsStore(Constants.BootstrapPath).LoadAsync();
        if (bootstrap is null) return identity.AccessToken;
        // The manager is disposed once the token string has been read.
        using var tokens = new AccessTokenManager(controlPlaneUrl, () => bootstrap);
        await tokens.EnsureFreshAsync(ct);
        return tokens.CurrentToken!;
    }

    public async Task<bool> TestConnectivityAsync(CancellationToken ct)
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Get, "", null, ct);
            res.EnsureSuccessStatusCode();
            _log.Agent($"[Hosted] Connectivity OK: {_base}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error($"[Hosted] Connectivity failed: {ex.Message}");
            return false;
        }
    }

    public async Task<long> GetAvailableSpaceAsync(CancellationToken ct)
    {
        try
        {
            using var res = await SendAsync(HttpMethod.Get, "", null, ct);
            res.EnsureSuccessStatusCode();
            // A body without availableBytes, or any failure other than cancellation, gives -1
            // (unknown).
            return (long?)(await res.Content.ReadFromJsonAsync<JsonObject>(ct))?["availableBytes"] ?? -1;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return -1; }
    }

    public async Task UploadBlockAsync(string blockHash, Stream data, long length, CancellationToken ct) =>
        await PutAsync(_paths.BlockKey(blockHash), new StreamContent(data), ct);

    public async Task<bool> BlockExistsAsync(string blockHash, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Head, ObjectPath(_paths.BlockKey(blockHash)), null, ct);
        // Only 404 means absent; any other error status throws.
        if (res.StatusCode == HttpStatusCode.NotFound) return false;
        res.EnsureSuccessStatusCode();
        return true;
    }

    public async Task UploadManifestAsync(string manifestKey, byte[] manifestJson, CancellationToken ct)
    {
        await PutAsync(manifestKey, new ByteArrayContent(manifestJson), ct);
        _log.Agent($"[Hosted] Manifest uploaded: {manifestKey} ({manifestJson.Length} bytes)");
    }

    public async Task<Stream> DownloadBlockAsync(string blockHash, CancellationToken ct) =>
        new MemoryStream(await GetAsync(_paths.BlockKey(blockHash), "Block not found: " + blockHash, ct));

    public async Task<byte[]> DownloadManifestAsync(string jobId, CancellationToken ct)
    {
        var latest = StoragePathBuilder.LatestManifest(await ListKeysAsync($"{_paths.ManifestsPrefix}{jobId}-", ct), jobId)
            ?? throw new FileNotFoundException($"Manifest not found for job {jobId}");
        return await GetAsync(latest, $"Manifest not found for job {jobId}", ct);
    }

    public async Task<IReadOnlyList<string>> ListManifestsAsync(CancellationToken ct) =>
        (await ListKeysAsync(_paths.ManifestsPrefix, ct)).Select(StoragePathBuilder.ExtractJobId).OfType<string>().Distinct().ToList();

    private async Task<List<string>> ListKeysAsync(string prefix, CancellationToken ct)
    {
        // The prefix is escaped whole and SendAsync then adds the pool with "&": "p/manifests/j1-"
        // becomes "/objects?prefix=p%2Fmanifests%2Fj1-&poolId=...".
        using var res = await SendAsync(HttpMethod.Get, "/objects?prefix=" + Uri.EscapeDataString(prefix), null, ct);
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<JsonObject>(ct);
        // A body without keys gives an empty list.
        return body?["keys"]?.AsArray().Select(k => (string)k!).ToList() ?? [];
    }

    private async Task PutAsync(string key, HttpContent content, CancellationToken ct)
    {
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var res = await SendAsync(HttpMethod.Put, ObjectPath(key), content, ct);
        res.EnsureSuccessStatusCode();
    }

    private async Task<byte[]> GetAsync(string key, string notFound, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Get, ObjectPath(key), null, ct);
        // 404 becomes FileNotFoundException, so callers see the same not-found type as from
        // file-based targets.
        if (res.StatusCode == HttpStatusCode.NotFound) throw new FileNotFoundException(notFound);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Each segment is escaped but the slashes are kept, e.g. "p/blocks/a b.enc" gives
    /// "/objects/p/blocks/a%20b.enc".
    /// </summary>
    private static string ObjectPath(string key) => "/objects/" + string.Join('/', key.Split('/').Select(Uri.EscapeDataString));

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        var url = _base + path;
        if (_pool.Length > 0) url += (path.Contains('?') ? "&" : "?") + _pool;
        // Disposing the request disposes its content, and StreamContent then disposes the caller's
        // block stream; the response is returned undisposed for the caller.
        using var req = new HttpRequestMessage(method, url) { Content = content };
        // The first request's ct is the one passed to the token fetch, so cancelling it also
        // cancels the cached token task.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await (_accessToken ??= _getAccessToken(ct)));
        return await _http.SendAsync(req, ct);
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
