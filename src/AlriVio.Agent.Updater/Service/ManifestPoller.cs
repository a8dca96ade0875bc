/*
 * Fetches an update manifest over HTTP, checks its signature with Ed25519Verifier and deserializes
 * it into an UpdateManifest, returning every outcome as a PollResult instead of throwing. The
 * poller is stateful: it remembers the ETag and raw body of the last manifest that passed both
 * verification and deserialization, and sends that ETag as If-None-Match so an unchanged manifest
 * comes back as 304 with the cached body. A 404 is reported as an absent manifest, not an error.
 * Failed verification, null deserialization and caught exceptions set Error and leave the cached
 * ETag and body untouched.
 */
using System.Net;
using System.Net.Http.Headers;
using AlriVio.Agent.Updater.Crypto;
using AlriVio.Agent.Updater.Logging;
using AlriVio.Agent.Updater.Models;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Pulls the signed manifest from the configured URL, verifies signature, exposes
/// the parsed manifest object.
/// </summary>
public sealed class ManifestPoller
{
    private readonly HttpClient _http;
    private readonly bool _allowStagingKeys;
    /// <summary>
    /// ETag and body of the last accepted manifest; both stay null until the first successful fetch
    /// and are written together.
    /// </summary>
    private string? _lastEtag;
    private string? _lastBodyCache;

    public ManifestPoller(HttpClient? httpClient = null, bool allowStagingKeys = false)
    {
        // A caller-supplied client keeps its own timeout; the 30-second limit applies only to the
        // client created here.
        _http = httpClient ?? new HttpClient
        {
            // If the manifest is slow, we shouldn't hang the poll loop on it.
            Timeout = TimeSpan.FromSeconds(30),
        };
        _allowStagingKeys = allowStagingKeys;
    }

    public async Task<PollResult> FetchAsync(string manifestUrl, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
            // No If-None-Match is sent until a manifest has been accepted, or when the last
            // accepted response carried no ETag, so such a server always returns the full body.
            if (!string.IsNullOrEmpty(_lastEtag))
            {
                req.Headers.IfNoneMatch.ParseAdd(_lastEtag);
            }

            using var resp = await _http.SendAsync(req, ct);

            if (resp.StatusCode == HttpStatusCode.NotModified)
            {
                FileLogger.Info($"ManifestPoller: 304 not modified for {Truncate(manifestUrl, 80)}");
                // ManifestChanged is false here, but the cached body is still returned so callers
                // can work from the last verified manifest.
                return new PollResult(ManifestChanged: false,
                                      Manifest: null,
                                      ManifestJsonBody: _lastBodyCache,
                                      Etag: _lastEtag,
                                      Error: null);
            }

            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                // Manifest hasn't been published yet — not an error, just no work.
                return new PollResult(ManifestChanged: false,
                                      Manifest: null,
                                      ManifestJsonBody: _lastBodyCache,
                                      Etag: _lastEtag,
                                      Error: null) { ManifestAbsent = true };
            }

            // Any other non-success status throws HttpRequestException, which the first catch
            // turns into an "http:" error result.
            resp.EnsureSuccessStatusCode();

            var etag = resp.Headers.ETag?.Tag;
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Verification runs on the raw string before parsing, so nothing from an unverified
            // body is deserialized or cached.
            var verify = Ed25519Verifier.Verify(body, _allowStagingKeys);
            if (!verify.Ok)
            {
                FileLogger.Warn($"ManifestPoller: signature verification FAILED — {verify.Reason}");
                return new PollResult(ManifestChanged: false,
                                      Manifest: null,
                                      ManifestJsonBody: null,
                                      Etag: null,
                                      Error: $"signature invalid: {verify.Reason}");
            }

            var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(body);
            if (manifest is null)
            {
                return new PollResult(ManifestChanged: false,
                                      Manifest: null,
                                      ManifestJsonBody: null,
                                      Etag: null,
                                      Error: "manifest deserialized to null");
            }

            // The cache is updated only here, after signature and deserialization both succeeded;
            // a rejected manifest never replaces the last good one.
            _lastEtag = etag;
            _lastBodyCache = body;

            FileLogger.Info($"ManifestPoller: got manifest version={manifest.Version} channel={manifest.Channel} rolloutPct={manifest.RolloutPct}");
            return new PollResult(ManifestChanged: true,
                                  Manifest: manifest,
                                  ManifestJsonBody: body,
                                  Etag: etag,
                                  Error: null);
        }
        catch (HttpRequestException ex)
        {
            FileLogger.Warn($"ManifestPoller: HTTP error — {ex.Message}");
            return new PollResult(false, null, null, null, $"http: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return new PollResult(false, null, null, null, "request cancelled");
        }
        catch (Exception ex)
        {
            FileLogger.Error($"ManifestPoller: unexpected — {ex}");
            return new PollResult(false, null, null, null, $"unexpected: {ex.Message}");
        }
    }

    /// <summary>
    /// Shortens log text: a 100-character URL with max 80 becomes its first 80 characters plus an
    /// ellipsis; anything of 80 or fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        return s.Length <= max ? s : s[..max] + "…";
    }

    public sealed record PollResult(
        bool ManifestChanged,
        UpdateManifest? Manifest,
        string? ManifestJsonBody,
        string? Etag,
        string? Error)
    {
        /// <summary>True when the manifest path returned 404 — no manifest published yet.</summary>
        public bool ManifestAbsent { get; init; }
    }
}
