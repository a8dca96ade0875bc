/*
 * Sends telemetry samples and alerts as authenticated JSON POSTs to a control-plane URL. When a
 * telemetry push fails, the sample falls back to a bounded directory that holds one JSON file per
 * sample. PushTelemetryAsync wraps a single sample in a batch. A success response triggers
 * FlushCacheAsync, which replays cached files oldest-first in chunks; a non-success status or an
 * exception sends the sample to CacheToDisk, which first trims the directory through
 * EnforceCacheLimit. Every POST goes through SendAsync, whose body comes from CreateContent, and
 * the base URL is read through the accessor on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Telemetry;

/// <summary>
/// One telemetry sample, posted inside a <see cref="TelemetryBatch"/>.
/// </summary>
public sealed class TelemetryPayload
{
    [JsonPropertyName("cpu_usage_percent")]
    public double CpuUsagePercent { get; set; }

    [JsonPropertyName("memory_usage_percent")]
    public double MemoryUsagePercent { get; set; }

    [JsonPropertyName("memory_used_bytes")]
    public long MemoryUsedBytes { get; set; }

    [JsonPropertyName("memory_total_bytes")]
    public long MemoryTotalBytes { get; set; }

    [JsonPropertyName("disk_worst_percent")]
    public double DiskWorstPercent { get; set; }

    [JsonPropertyName("uptime_seconds")]
    public long UptimeSeconds { get; set; }

    /// <summary>
    /// Nullable readings serialize as JSON null when unset, since no ignore condition is set on
    /// them.
    /// </summary>
    [JsonPropertyName("disk_temp_celsius")]
    public double? DiskTempCelsius { get; set; }

    [JsonPropertyName("battery_percent")]
    public double? BatteryPercent { get; set; }

    [JsonPropertyName("collected_at")]
    public string CollectedAt { get; set; } = "";
}

/// <summary>Batch wrapper posted to the telemetry ingest endpoint.</summary>
public sealed class TelemetryBatch
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    /// <summary>
    /// PushTelemetryAsync always sends exactly one entry here, while a flush sends up to
    /// FlushBatchSize entries read back from disk.
    /// </summary>
    [JsonPropertyName("entries")]
    public TelemetryPayload[] Entries { get; set; } = Array.Empty<TelemetryPayload>();
}

/// <summary>
/// One alert posted to the alert ingest endpoint.
/// </summary>
public sealed class AlertPayload
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("value")]
    public double Value { get; set; }

    [JsonPropertyName("threshold")]
    public double Threshold { get; set; }

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";
}

/// <summary>
/// Posts telemetry + alerts to the dashboard with a 96-sample offline queue.
///
/// Failed samples are cached in the cache directory as one <c>*.json</c> file per sample
/// and flushed oldest-first in batches of 10 after the next successful push. Bodies over
/// 512 bytes are gzip-compressed on the wire (Content-Encoding: gzip).
/// </summary>
public sealed class TelemetryCache : IDisposable
{
    /// <summary>
    /// Counts only files matching *.json in the cache directory and is enforced just before each
    /// write.
    /// </summary>
    public const int MaxCachedEntries = 96;
    /// <summary>
    /// A body of exactly 512 bytes is still sent uncompressed; 513 bytes and more are gzipped.
    /// </summary>
    public const int GzipThresholdBytes = 512;
    public const int FlushBatchSize = 10;

    private readonly IPlatformLogger _logger;
    private readonly HttpClient _http;
    private readonly string _cacheDir;
    private readonly Func<string> _controlPlaneUrlAccessor;
    /// <summary>
    /// True only when the constructor created the client itself, so Dispose never disposes a
    /// caller-supplied client.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public TelemetryCache(IPlatformLogger logger, string cacheDir, Func<string> controlPlaneUrlAccessor, HttpClient? httpClient = null)
    {
        _logger = logger;
        _cacheDir = cacheDir;
        _controlPlaneUrlAccessor = controlPlaneUrlAccessor;
        _ownsHttpClient = httpClient is null;
        // The 30-second timeout applies only to the internally created client; a supplied client
        // keeps its own settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // The header goes on the client's default headers, so with a supplied client it also
        // applies to that client's other requests.
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            // A failure here is swallowed; CacheToDisk creates the directory again and logs any
            // error there.
            Directory.CreateDirectory(_cacheDir);
        }
        catch
        {
            // surfaced via logger on first write
        }
    }

    /// <summary>
    /// Push one telemetry sample to the server. On success the disk cache is flushed;
    /// on failure the sample is written to the disk cache.
    /// </summary>
    public async Task PushTelemetryAsync(string agentId, string bearer, TelemetryPayload payload, CancellationToken ct = default)
    {
        var url = Combine(_controlPlaneUrlAccessor(), "ingest/telemetry");
        try
        {
            var batch = new TelemetryBatch { AgentId = agentId, Entries = new[] { payload } };
            var json = JsonSerializer.SerializeToUtf8Bytes(batch);
            using var response = await SendAsync(url, bearer, json, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // Cached samples are replayed only right after the endpoint has accepted a live
                // request, and the current sample goes out ahead of older cached ones.
                await FlushCacheAsync(agentId, bearer, url, ct).ConfigureAwait(false);
                return;
            }

            _logger.Warning("telemetry", $"push failed: HTTP {(int)response.StatusCode} — caching to disk");
            // Every non-success status, e.g. 401 or 503, is cached the same way as a network
            // exception.
            CacheToDisk(payload);
        }
        catch (Exception ex)
        {
            _logger.Warning("telemetry", $"push threw: {ex.Message} — caching to disk");
            CacheToDisk(payload);
        }
    }

    /// <summary>Push alerts to the alert ingest endpoint. Failures are only logged.</summary>
    public async Task PushAlertsAsync(string agentId, string bearer, IReadOnlyList<AlertPayload> alerts, CancellationToken ct = default)
    {
        // An empty list returns without a request or a log line.
        if (alerts.Count == 0)
        {
            return;
        }

        var url = Combine(_controlPlaneUrlAccessor(), "ingest/alerts");
        try
        {
            // The anonymous object serializes with the names agentId and alerts; alerts are never
            // cached, so a failed post drops them after logging.
            var body = new { agentId, alerts };
            var json = JsonSerializer.SerializeToUtf8Bytes(body);
            using var response = await SendAsync(url, bearer, json, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("telemetry", $"alert push failed: HTTP {(int)response.StatusCode} (alerts still ship in heartbeat payload as fallback)");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("telemetry", $"alert push threw: {ex.Message}");
        }
    }

    public int CachedEntryCount()
    {
        try
        {
            // A missing directory or any IO error yields 0 rather than throwing.
            return Directory.Exists(_cacheDir)
                ? Directory.GetFiles(_cacheDir, "*.json").Length
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(string url, string bearer, byte[] json, CancellationToken ct)
    {
        var content = CreateContent(json);
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(url))
        {
            Content = content,
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // ResponseHeadersRead returns once headers arrive; callers only inspect the status and
        // dispose the response, which releases the connection.
        return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }

    private void CacheToDisk(TelemetryPayload payload)
    {
        try
        {
            Directory.CreateDirectory(_cacheDir);
            // Trimming before the write leaves room so the new file stays within MaxCachedEntries.
            EnforceCacheLimit();
            // The name starts with the UTC time down to milliseconds, so an ordinal sort of names
            // matches write order; the GUID suffix keeps two writes in the same millisecond from
            // colliding.
            var stamp = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.json";
            var path = Path.Combine(_cacheDir, stamp);
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(payload));
        }
        catch (Exception ex)
        {
            // The sample is dropped after logging; no exception reaches the caller.
            _logger.Error("telemetry", "cache write failed", ex);
        }
    }

    private async Task FlushCacheAsync(string agentId, string bearer, string url, CancellationToken ct)
    {
        if (!Directory.Exists(_cacheDir))
        {
            return;
        }

        // All paths share the same directory prefix, so the ordinal order follows the timestamp
        // prefix, which puts the oldest files first.
        var files = Directory.GetFiles(_cacheDir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        if (files.Length == 0)
        {
            return;
        }

        _logger.Info("telemetry", $"flushing {files.Length} cached entries");
        // Batch into chunks of FlushBatchSize so a post-restart burst doesn't become a single giant POST.
        for (var i = 0; i < files.Length; i += FlushBatchSize)
        {
            // The check is outside the inner try, so cancellation between chunks propagates to the
            // caller instead of being logged.
            ct.ThrowIfCancellationRequested();
            // Example: 23 files give chunks at i = 0, 10 and 20 holding 10, 10 and 3 files.
            var batchFiles = files.Skip(i).Take(FlushBatchSize).ToArray();
            var batch = new List<TelemetryPayload>(batchFiles.Length);
            foreach (var file in batchFiles)
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<TelemetryPayload>(await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false));
                    if (entry is not null)
                    {
                        batch.Add(entry);
                    }
                }
                catch
                {
                    // skip corrupted queue files — cannot replay them
                }
            }
            if (batch.Count == 0)
            {
                // If every file in a chunk is unreadable, nothing is posted, those files stay on
                // disk, and the loop moves to the next chunk.
                continue;
            }
            try
            {
                var body = new TelemetryBatch { AgentId = agentId, Entries = batch.ToArray() };
                var json = JsonSerializer.SerializeToUtf8Bytes(body);
                using var response = await SendAsync(url, bearer, json, ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // Every file of an accepted chunk is deleted, including ones that failed to
                    // parse, so they are not tried again.
                    foreach (var f in batchFiles)
                    {
                        try { File.Delete(f); } catch { /* best effort */ }
                    }
                    continue;
                }
                _logger.Warning("telemetry", $"flush failed: HTTP {(int)response.StatusCode} — stopping");
                // The first failed chunk ends the flush; its files and all later ones stay on disk
                // for the next successful push, which keeps oldest-first order.
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning("telemetry", $"flush threw: {ex.Message} — stopping");
                break;
            }
        }
    }

    private void EnforceCacheLimit()
    {
        try
        {
            var files = Directory.GetFiles(_cacheDir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length >= MaxCachedEntries)
            {
                // Example: 96 files give excess 1, so the oldest is deleted and the following
                // write brings the count back to 96; 100 files give excess 5.
                var excess = files.Length - MaxCachedEntries + 1;
                for (var i = 0; i < excess; i++)
                {
                    try { File.Delete(files[i]); } catch { /* best effort */ }
                }
            }
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>Gzip-when-large encoder used for every POST body.</summary>
    public static HttpContent CreateContent(byte[] jsonBytes)
    {
        if (jsonBytes.Length <= GzipThresholdBytes)
        {
            var bytes = new ByteArrayContent(jsonBytes);
            bytes.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            return bytes;
        }

        using var ms = new MemoryStream(jsonBytes.Length);
        // The inner using must close the GZipStream before ToArray so the gzip trailer is written;
        // leaveOpen keeps ms readable after that close.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
        {
            gz.Write(jsonBytes, 0, jsonBytes.Length);
        }
        var compressed = ms.ToArray();
        var content = new ByteArrayContent(compressed);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The receiver must decompress the body; unlike the plain branch, no charset is set here.
        content.Headers.ContentEncoding.Add("gzip");
        return content;
    }

    private static string Combine(string baseUrl, string path)
    {
        // Example: "x/api" with "/ingest/alerts" gives "x/api/ingest/alerts", and a base that
        // already ends in a slash is not doubled.
        if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
        {
            baseUrl += "/";
        }
        return baseUrl + path.TrimStart('/');
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
