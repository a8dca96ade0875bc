using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Diagnostics;

/// <summary>
/// Build a zip of everything an MSP tech needs to triage a machine without
/// requesting remote access.
/// </summary>
public sealed class DiagnosticBundle
{
    private readonly IPlatformProvider _platform;
    private readonly string _agentVersion;
    private readonly string _logDirectory;

    public DiagnosticBundle(IPlatformProvider platform, string agentVersion, string logDirectory)
    {
        _platform = platform;
        _agentVersion = agentVersion;
        _logDirectory = logDirectory;
    }

    public async Task<string> WriteAsync(string outputPath, CancellationToken ct)
    {
        // Deleting first is required because the stream below opens with FileMode.CreateNew, which
        // throws if the path already exists.
        if (File.Exists(outputPath)) File.Delete(outputPath);

        await using var fs = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The archive owns the file stream (leaveOpen false), so disposing it flushes the central
        // directory and closes the file; it is declared after the stream so it is disposed first.
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false);

        // Each section has its OWN hard timeout so a slow collector
        // can't stall the entire bundle behind it.
        // Sections that time out land in the ZIP as a small stub
        // describing what happened; everything else makes it.
        //
        // patches.json gets a longer budget.
        var perSection = TimeSpan.FromSeconds(15);
        _platform.Logger.Info("diagnostics", $"writing bundle to {outputPath}");

        // Sections run one after another and share one archive, because ZipArchive in Create mode
        // allows only one open entry at a time.
        await TryWriteJsonAsync(zip, "agent.json", innerCt =>
            CollectAgentSummary(innerCt),
            perSection, ct).ConfigureAwait(false);

        _platform.Logger.Info("diagnostics", "section: security");
        await TryWriteJsonAsync(zip, "security.json", innerCt =>
            _platform.SecurityCollector.CollectAsync(innerCt),
            perSection, ct).ConfigureAwait(false);

        _platform.Logger.Info("diagnostics", "section: services");
        await TryWriteJsonAsync(zip, "services.json", innerCt =>
            _platform.ServicesCollector.ListAsync(ServiceStateFilter.RunningOrFailed, innerCt),
            perSection, ct).ConfigureAwait(false);

        _platform.Logger.Info("diagnostics", "section: patches (may take up to 45s on first run)");
        await TryWriteJsonAsync(zip, "patches.json", innerCt =>
            _platform.PatchEngine.ScanAsync(innerCt),
            TimeSpan.FromSeconds(45), ct).ConfigureAwait(false);

        _platform.Logger.Info("diagnostics", "section: processes");
        await TryWriteJsonAsync(zip, "processes.json", innerCt =>
            _platform.ProcessCollector.CollectTopAsync(50, innerCt),
            perSection, ct).ConfigureAwait(false);

        _platform.Logger.Info("diagnostics", "section: events");
        await TryWriteJsonAsync(zip, "events.json", innerCt =>
            _platform.EventLogCollector.ReadRecentAsync(TimeSpan.FromHours(1), 500, innerCt),
            perSection, ct).ConfigureAwait(false);

        _platform.Logger.Info("diagnostics", "section: logs");
        // Logs are copied last and synchronously; they ignore the cancellation token and have no
        // time budget.
        CopyLogsInto(zip);

        _platform.Logger.Info("diagnostics", "bundle complete");
        return outputPath;
    }

    private async Task<object> CollectAgentSummary(CancellationToken ct)
    {
        SystemInfo? sys = null;
        // A failed system-info collection still yields a summary: uptime and RAM fall back to 0
        // and core count to Environment.ProcessorCount.
        try { sys = await _platform.SystemInfoCollector.CollectAsync(ct).ConfigureAwait(false); } catch { /* keep summary rough */ }

        return new
        {
            agentVersion = _agentVersion,
            osName = _platform.OsName,
            osVersion = _platform.OsVersion,
            architecture = _platform.Architecture,
            hostname = Environment.MachineName,
            uptimeSeconds = sys is null ? 0 : (long)sys.Uptime.TotalSeconds,
            cpuModel = sys?.CpuModel,
            cpuCores = sys?.CpuCores ?? Environment.ProcessorCount,
            ramTotalBytes = sys?.RamTotalBytes ?? 0L,
            generatedUtc = DateTime.UtcNow.ToString("O"),
        };
    }

    /// <summary>
    /// Run <paramref name="producer"/> under <paramref name="timeout"/>
    /// and write the JSON-serialised result into the ZIP. If the
    /// producer times out, writes a stub describing the timeout
    /// instead — the bundle still needs *something* in the entry
    /// slot so the support tech sees the section exists but was
    /// skipped.
    /// </summary>
    private static async Task TryWriteJsonAsync<T>(
        ZipArchive zip,
        string entryName,
        Func<CancellationToken, Task<T>> producer,
        TimeSpan timeout,
        CancellationToken outerCt)
    {
        try
        {
            // The linked source trips on either the outer token or the per-section timeout, so the
            // filter below can tell the two causes apart.
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
            combined.CancelAfter(timeout);
            var value = await producer(combined.Token).ConfigureAwait(false);
            // The write uses the outer token only, so a section that finished just inside its
            // budget is not cut off while serialising.
            await WriteJsonEntryAsync(zip, entryName, value, outerCt).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!outerCt.IsCancellationRequested)
        {
            // Per-section timeout (combined token tripped on the
            // inner CancelAfter, NOT on the outer token).
            await WriteJsonEntryAsync(zip, entryName, new
            {
                _error = $"timed out after {timeout.TotalSeconds:F0}s",
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other producer failure becomes a stub holding the exception message; an outer
            // cancellation also lands here, since the timeout filter excludes it.
            await WriteJsonEntryAsync(zip, entryName, new { _error = ex.Message }, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static async Task WriteJsonEntryAsync(ZipArchive zip, string entryName, object payload, CancellationToken ct)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var s = entry.Open();
        // Serialising the runtime object type keeps anonymous and concrete payload types intact;
        // indentation is there for people reading the file.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions { WriteIndented = true });
        await s.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    private void CopyLogsInto(ZipArchive zip)
    {
        try
        {
            if (!Directory.Exists(_logDirectory)) return;
            foreach (var logFile in Directory.EnumerateFiles(_logDirectory, "agent.log*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var fi = new FileInfo(logFile);
                    // Cap the bundle size — tickets should be light. Skip
                    // files larger than 8 MB.
                    if (fi.Length > 8 * 1024 * 1024) continue;

                    var entry = zip.CreateEntry("logs/" + Path.GetFileName(logFile), CompressionLevel.Optimal);
                    using var dst = entry.Open();
                    // FileShare.ReadWrite lets the copy go ahead while the logger still holds the
                    // current log open for writing.
                    using var src = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    src.CopyTo(dst);
                }
                catch { /* best-effort on each file */ }
            }
        }
        catch { /* directory read errors should never fail the whole bundle */ }
    }
}
