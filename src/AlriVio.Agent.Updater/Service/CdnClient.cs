using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using AlriVio.Agent.Updater.Crypto;
using AlriVio.Agent.Updater.Logging;

namespace AlriVio.Agent.Updater.Service;

/// <summary>
/// Streams a CDN payload to a destination file with byte-level SHA256
/// computed in flight (no second pass over the file → halves I/O).
///
/// Verifies SHA256 and, when the expected size is known, the byte count of
/// the downloaded file before returning. Authenticode can be checked
/// separately with VerifyAuthenticode.
/// </summary>
public sealed class CdnClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// The default client allows 15 minutes for the whole request, so large packages on slow links
    /// can time out.
    /// </summary>
    public CdnClient(HttpClient? httpClient = null)
    {
        // Callers that want their own client pass one in.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    }

    public sealed record DownloadResult(string LocalPath, long BytesDownloaded);

    /// <summary>
    /// Download url → destinationPath with SHA256 streaming. Throws on
    /// HTTP error OR SHA mismatch OR size mismatch (when expectedSize > 0).
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(
        string url, string destinationPath,
        long expectedSize, string expectedSha256,
        IProgress<int>? progressPercent,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(url))            throw new ArgumentException("url required", nameof(url));
        // An empty expected hash is rejected up front, so every download is always hash-checked.
        if (string.IsNullOrEmpty(expectedSha256)) throw new ArgumentException("expectedSha256 required (mandatory integrity check)", nameof(expectedSha256));

        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        try
        {
            FileLogger.Info($"CdnClient: downloading {Truncate(url, 100)} (expected {expectedSize / 1024 / 1024} MB)");
            // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead
            // of being buffered in memory.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length becomes 0 and skips this early check; the byte count is
            // still compared after the download.
            var serverLength = response.Content.Headers.ContentLength ?? 0;
            if (serverLength > 0 && expectedSize > 0 && serverLength != expectedSize)
            {
                throw new InvalidOperationException(
                    $"Content-Length mismatch: server reports {serverLength}, manifest says {expectedSize}");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (var file = File.Create(destinationPath))
            using (var sha = SHA256.Create())
            {
                // The same buffer feeds both the hash and the file write, so the file is read only
                // once.
                var buffer = new byte[80 * 1024];
                long bytesRead = 0;
                int lastReportedPct = -1;
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, cancellationToken);
                    if (read <= 0) break;
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    bytesRead += read;
                    if (expectedSize > 0)
                    {
                        // Percent is capped at 100 in case more bytes arrive than expected; for
                        // example 40 MB of a 50 MB package gives 80.
                        var pct = (int)Math.Min(100, bytesRead * 100 / expectedSize);
                        // Progress is reported only in steps of at least 10 points, so about ten
                        // reports at most plus the final 100.
                        if (pct >= lastReportedPct + 10)
                        {
                            progressPercent?.Report(pct);
                            lastReportedPct = pct;
                        }
                    }
                }
                // The hash is final only after this call; reading sha.Hash before it would fail.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var actualSha = Convert.ToHexString(sha.Hash!).ToLowerInvariant();

                // The size check runs before the hash check, so a truncated download reports the
                // clearer size error.
                if (expectedSize > 0 && bytesRead != expectedSize)
                {
                    throw new InvalidOperationException($"Downloaded size {bytesRead} differs from manifest {expectedSize}");
                }
                if (!string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"SHA256 mismatch: expected {expectedSha256}, got {actualSha}");
                }
                FileLogger.Info($"CdnClient: downloaded {bytesRead} bytes, SHA256 verified");
                progressPercent?.Report(100);
                return new DownloadResult(destinationPath, bytesRead);
            }
        }
        catch
        {
            // Clean up partial download so the caller doesn't accidentally
            // execute an incomplete file later via fallback.
            try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { /* best-effort */ }
            // Rethrowing keeps the original exception after the partial file is removed, including
            // cancellation.
            throw;
        }
    }

    /// <summary>
    /// Optional — verify Authenticode after DownloadAsync returns.
    /// Synchronous wrapper around AuthenticodeVerifier.Verify.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static AuthenticodeVerifier.VerificationResult VerifyAuthenticode(string filePath)
        => AuthenticodeVerifier.Verify(filePath);

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
