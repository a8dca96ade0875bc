/*
 * Builds a zip of agent diagnostics and reports its size and hash. Generate creates a timestamped
 * archive under the data directory and writes entries one after another: agent identity, a system
 * snapshot, log copies, service state, version file, reboot status, top processes, ipconfig output
 * and recent event-log entries. Most collectors catch their own exceptions and return the error as
 * text, so one failing source leaves a note in its entry instead of stopping the bundle.
 * CreateAndComputeMetadataAsync runs Generate on the thread pool and then hashes the finished
 * file.
 */
using System.IO;
using System.IO.Compression;
using AlriVio.Agent.Common.Collectors;

namespace AlriVio.Agent.Common.Managers;

/// <summary>Generates a zip archive with agent state for remote debugging.</summary>
public static class DiagnosticBundle
{
    private static readonly Logger Log = Logger.Instance;

    /// <summary>Creates the zip and returns its path.</summary>
    public static string Generate()
    {
        // Second-resolution UTC stamp, e.g. 20240105-093012, which gives diag-20240105-093012.zip.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var outputDir = Path.Combine(Constants.DataDir, "diagnostics");
        Directory.CreateDirectory(outputDir);
        var zipPath = Path.Combine(outputDir, $"diag-{timestamp}.zip");

        Log.Agent($"Generating diagnostic bundle: {zipPath}");

        // The archive is disposed when Generate returns, which writes the central directory; the
        // path is only a complete zip after that point.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        // 1. agent-info.json — credentials status, control plane URL, agent version
        AddTextEntry(zip, "agent-info.json", CollectAgentInfo());

        // 2. system-info.json — system info snapshot
        AddTextEntry(zip, "system-info.json", CollectSystemInfoJson());

        // 3. logs/ — agent and activity log files
        AddLogs(zip);

        // 4. service-status.txt — Windows Service status
        AddTextEntry(zip, "service-status.txt", GetServiceStatus());

        // 5. version.json — copied when present next to the binary
        var versionJson = Path.Combine(AppContext.BaseDirectory, "version.json");
        // Only added when the file sits next to the running binary; otherwise the archive has no
        // version.json entry.
        if (File.Exists(versionJson))
            zip.CreateEntryFromFile(versionJson, "version.json");

        // 6. patch-status.json — pending reboot status only
        AddTextEntry(zip, "patch-status.json", CollectPatchStatus());

        // 7. processes.txt — top 30 processes (same as ProcessCollector.CollectTopProcesses, limit 30)
        AddTextEntry(zip, "processes.txt", CollectProcessList());

        // 8. network.txt — ipconfig /all output (text)
        AddTextEntry(zip, "network.txt", CollectNetworkInfo());

        // 9. event-log.txt — last 50 AlriVio Agent events
        AddTextEntry(zip, "event-log.txt", CollectEventLogEntries());

        Log.Agent($"Diagnostic bundle created: {zipPath}");
        return zipPath;
    }

    /// <summary>Background runner: generates the bundle off-thread, then computes size + SHA-256
    /// in the same pass over the file.</summary>
    public static async Task<(string ZipPath, long SizeBytes, string Sha256)> CreateAndComputeMetadataAsync(CancellationToken ct = default)
    {
        // The token is checked only before the work starts; it is not passed into Generate, so a
        // bundle already being built runs to the end.
        var zipPath = await Task.Run(Generate, ct);
        var (size, sha) = ComputeBundleMetadata(zipPath);
        return (zipPath, size, sha);
    }

    /// <summary>
    /// Hashes the finished archive. The size comes from FileInfo and the SHA-256 from one read of
    /// the stream, turned into 64 lowercase hex characters.
    /// </summary>
    internal static (long Size, string Sha256) ComputeBundleMetadata(string zipPath)
    {
        var fileInfo = new FileInfo(zipPath);
        using var stream = File.OpenRead(zipPath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var sha256 = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        return (fileInfo.Length, sha256);
    }

    private static string CollectAgentInfo()
    {
        // Credentials are loaded only when they exist, so a machine that is not enrolled reports
        // an empty agentId.
        var enrolled = CredentialStore.Exists();
        var identity = enrolled ? CredentialStore.Load() : null;
        // Removes /api/v2 from the stored URL so the base control-plane address is reported, e.g.
        // a URL ending in /api/v2 loses that suffix.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            version = "0.60.21",
            enrolled,
            agentId = identity?.AgentId ?? "",
            controlPlaneUrl = CredentialStore.GetControlPlaneUrl().Replace("/api/v2", ""),
            dataDir = Constants.DataDir,
            appBaseDir = AppContext.BaseDirectory,
            collectedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private static string CollectSystemInfoJson()
    {
        try
        {
            var info = SystemInfoCollector.CollectSystemInfo("0.60.21");
            return System.Text.Json.JsonSerializer.Serialize(info, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception e)
        {
            return "{ \"error\": \"" + e.Message + "\" }";
        }
    }

    private static void AddLogs(ZipArchive zip)
    {
        if (!Directory.Exists(Constants.LogDir))
            return;

        // Two patterns: rotated agent logs and the activity logs ending in .json.log.
        var logFiles = Directory.GetFiles(Constants.LogDir, "agent*.log");

        // Activity log
        var activityFiles = Directory.GetFiles(Constants.LogDir, "*.json.log");

        foreach (var src in logFiles.Concat(activityFiles))
        {
            try
            {
                // Copy first so the entry is built from a snapshot of the live log
                var tempName = Path.GetTempFileName();
                // Each log goes through a temp copy, which is then added to the zip and deleted; a
                // file that cannot be copied or read is left out without any note in the archive.
                File.Copy(src, tempName, true);
                zip.CreateEntryFromFile(tempName, $"logs/{Path.GetFileName(src)}");
                File.Delete(tempName);
            }
            catch { /* skip files we can't copy */ }
        }
    }

    private static string GetServiceStatus()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // Runs the Windows sc tool and captures its text output for the AlriVioAgent service.
            var psi = new System.Diagnostics.ProcessStartInfo("sc", "query AlriVioAgent")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p != null)
            {
                // Reading the whole output before waiting keeps the child from blocking on a full
                // pipe; the 5-second wait then only limits how long the exit takes.
                sb.AppendLine(p.StandardOutput.ReadToEnd());
                p.WaitForExit(5000);
            }
        }
        catch (Exception e)
        {
            sb.AppendLine($"Error querying service: {e.Message}");
        }

        // Also check service binary
        var svcExe = Path.Combine(AppContext.BaseDirectory, "service", "AlriVio.Agent.Service.exe");
        // Added even when the sc query failed, so the entry always says whether the service
        // executable exists under the service subfolder.
        sb.AppendLine($"\nService binary exists: {File.Exists(svcExe)}");
        sb.AppendLine($"Tray binary: {AppContext.BaseDirectory}AlriVio.Agent.exe");

        return sb.ToString();
    }

    private static string CollectPatchStatus()
    {
        try
        {
            // Only the pending-reboot check runs here; the note in the JSON explains why the full
            // scan is left out.
            var pendingReboot = WindowsUpdateCollector.CheckPendingReboot();
            var scanTime = DateTime.UtcNow;
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                pendingReboot,
                scanTime = scanTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                note = "Full patch scan not included (takes 1-2 min). Run agent with --patch-scan for full report."
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception e)
        {
            return "{ \"error\": \"" + e.Message + "\" }";
        }
    }

    private static string CollectProcessList()
    {
        var sb = new System.Text.StringBuilder();
        // Fixed-width columns, left-aligned at 8, 10 and 40 characters, under an 80-dash rule.
        sb.AppendLine($"{"PID",-8} {"MEM (MB)",-10} {"NAME",-40} {"USER"}");
        sb.AppendLine(new string('-', 80));
        try
        {
            var procs = ProcessCollector.CollectTopProcesses(30);
            foreach (var p in procs)
                sb.AppendLine($"{p.Pid,-8} {p.RamBytes / 1024 / 1024,-10:N0} {p.Name,-40} {p.User}");
        }
        catch (Exception e)
        {
            sb.AppendLine($"Error: {e.Message}");
        }
        return sb.ToString();
    }

    private static string CollectNetworkInfo()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("ipconfig", "/all")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p != null)
            {
                sb.AppendLine(p.StandardOutput.ReadToEnd());
                p.WaitForExit(5000);
            }
        }
        catch (Exception e)
        {
            sb.AppendLine($"Error: {e.Message}");
        }
        return sb.ToString();
    }

    private static string CollectEventLogEntries()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // Reads the Application log, keeps entries whose source is AlriVio Agent, and takes
            // the 50 newest by TimeGenerated.
            using var log = new System.Diagnostics.EventLog("Application");
            var agentEntries = log.Entries.Cast<System.Diagnostics.EventLogEntry>()
                .Where(e => e.Source == "AlriVio Agent")
                .OrderByDescending(e => e.TimeGenerated)
                .Take(50);
            foreach (var entry in agentEntries)
                sb.AppendLine($"[{entry.TimeGenerated:yyyy-MM-dd HH:mm:ss}] [{entry.EntryType}] {entry.Message}");
            // Every entry line starts with '[', so its absence means no matching entries were
            // written and the placeholder line is added.
            if (!sb.ToString().Contains('['))
                sb.AppendLine("No AlriVio Agent entries found in Event Log");
        }
        catch (Exception e)
        {
            sb.AppendLine($"Error reading Event Log: {e.Message}");
        }
        return sb.ToString();
    }

    private static void AddTextEntry(ZipArchive zip, string entryName, string content)
    {
        // Writer and entry stream are disposed in reverse order, so the text is flushed into the
        // entry before the entry is closed.
        using var stream = zip.CreateEntry(entryName).Open();
        using var writer = new System.IO.StreamWriter(stream);
        writer.Write(content);
    }
}
