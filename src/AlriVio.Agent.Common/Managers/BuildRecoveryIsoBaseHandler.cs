/*
 * Runs the base-refresh step for recovery media. It writes the command's driver-pack manifest into
 * a staging folder for the target version, then runs the refresh PowerShell script with the
 * command's URLs and the cache root. After a zero exit it reads the ISO hash and size from
 * result.json in that same folder. Script stdout goes line by line to the agent log, while stderr
 * is buffered and used only in the failure message.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Rebuilds the recovery-media base image by running the base-refresh PowerShell script,
/// then reports the resulting ISO hash and size from the script's result.json.
/// </summary>
public sealed class BuildRecoveryIsoBaseHandler : ICommandHandler
{
    private readonly Logger _log;
    private readonly string _agentRoot;
    private readonly string _cacheRoot;

    public BuildRecoveryIsoBaseHandler(Logger log, string agentRoot, string? cacheRoot = null)
    {
        _log = log;
        _agentRoot = agentRoot;
        // When no cache root is passed, this fixed path is used, and it is also passed to the
        // script as CacheRoot.
        _cacheRoot = cacheRoot ?? "D:\\winpe-cache";
    }

    public IReadOnlyCollection<string> Capabilities { get; } = ["recovery_media.build_base"];

    public CommandEnvelope.CommandOneofCase Case => CommandEnvelope.CommandOneofCase.BuildRecoveryIsoBase;

    public async Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct)
    {
        var cmd = envelope.BuildRecoveryIsoBase;
        _log.Agent($"[RecoveryMedia] base refresh targetVer={cmd.TargetVersion}");

        // For example, TargetVersion 7 with the default root gives D:\winpe-cache\staging\base-7.
        // result.json is later read from this folder, so the script's output has to land here.
        var stagingDir = Path.Combine(_cacheRoot, "staging", $"base-{cmd.TargetVersion}");
        try
        {
            Directory.CreateDirectory(stagingDir);
            // UTF8Encoding(false) writes the manifest with no byte-order mark.
            await File.WriteAllTextAsync(Path.Combine(stagingDir, "driver-pack-manifest.json"),
                cmd.DriverPackManifestJson, new UTF8Encoding(false), ct);
        }
        catch (Exception e)
        {
            return HandlerOutcome.Fail("STAGING_FAILED", "Could not stage driver-pack manifest: " + e.Message, false);
        }

        var scriptArgs = new Dictionary<string, string>
        {
            ["TargetVersion"] = cmd.TargetVersion.ToString(),
            ["AdkDownloadUrl"] = cmd.AdkDownloadUrl,
            ["DriverPackUrl"] = cmd.DriverPackUrl,
            ["RestoreExeUrl"] = cmd.RestoreExeUrl,
            ["CacheRoot"] = _cacheRoot,
        };

        var scriptPath = Path.Combine(RecoveryMediaScripts.ScriptDir(_agentRoot),
            "Invoke-RecoveryMediaBaseRefresh.ps1");
        // This check runs after staging, so a missing script still leaves the manifest file on
        // disk.
        if (!File.Exists(scriptPath))
            return HandlerOutcome.Fail("SCRIPT_NOT_FOUND", "Missing script: " + scriptPath, false);

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        RecoveryMediaScripts.ConfigurePsInvocation(psi, scriptPath, scriptArgs);

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var stderr = new StringBuilder();
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) _log.Agent($"[RecoveryMedia/base-{cmd.TargetVersion}] {e.Data}");
        };
        // Stderr is only collected here, and it is read after the process has exited.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
        try
        {
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Cancellation throws here and is reported as SCRIPT_LAUNCH_FAILED; the process tree
            // is killed in the catch below.
            await proc.WaitForExitAsync(ct);
        }
        catch (Exception e)
        {
            // The whole process tree is killed, and any error from Kill or WaitForExit is
            // swallowed, because the process may exit between the HasExited check and the kill.
            try { if (!proc.HasExited) { proc.Kill(entireProcessTree: true); proc.WaitForExit(); } } catch { }
            return HandlerOutcome.Fail("SCRIPT_LAUNCH_FAILED", e.Message, false);
        }

        if (proc.ExitCode != 0)
        {
            // Only the last 2000 characters are kept. For example, 5000 buffered characters give
            // ToString(3000, 2000).
            var s = stderr.Length > 2000 ? stderr.ToString(stderr.Length - 2000, 2000) : stderr.ToString();
            return HandlerOutcome.Fail("SCRIPT_FAILED", $"exit={proc.ExitCode}: {s}", false);
        }

        var resultPath = Path.Combine(stagingDir, "result.json");
        if (!File.Exists(resultPath))
            return HandlerOutcome.Fail("NO_RESULT_JSON", "Script exited 0 but result.json missing", false);
        try
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(resultPath, ct));
            var root = doc.RootElement;
            // A missing isoSha256 gives "" and a missing isoSizeBytes gives 0. A property of the
            // wrong JSON type throws and is handled by the catch below.
            string sha = root.TryGetProperty("isoSha256", out var sp) ? sp.GetString() ?? "" : "";
            long size = root.TryGetProperty("isoSizeBytes", out var zp) ? zp.GetInt64() : 0;
            _log.Agent($"[RecoveryMedia/base-{cmd.TargetVersion}] result: sha256={sha} size={size}");
            return HandlerOutcome.OkWithResult(JsonSerializer.Serialize(
                new { target_version = cmd.TargetVersion, iso_sha256 = sha, iso_size_bytes = size }));
        }
        catch (Exception e)
        {
            _log.Agent($"[RecoveryMedia/base-{cmd.TargetVersion}] result.json parse error: {e.Message}");
            // A result.json that can't be parsed still counts as success, but the outcome carries
            // no result payload.
            return HandlerOutcome.Ok();
        }
    }
}
