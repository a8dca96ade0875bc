using System.Diagnostics;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Managers;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Service;

/// <summary>
/// Runs the scripts the control plane queues for this agent. A poll fetches
/// <c>GET remote/agents/{id}/scripts/pending</c> ({"scripts": [{executionId, name, interpreter,
/// content, timeoutSeconds}]}), then runs each script in turn in the background with the
/// interpreter it names and reports <c>POST remote/agents/{id}/scripts/{executionId}/result</c>
/// ({status COMPLETED | FAILED | TIMEOUT, exitCode, stdout, stderr, durationMs, error}) and a
/// script_progress event. One batch runs at a time; a poll during a batch does nothing.
/// </summary>
public sealed class ScriptExecutor
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const int DefaultTimeoutSeconds = 300;
    private readonly ApiClient _api;
    private readonly Logger _log = Logger.Instance;
    private int _busy;

    public ScriptExecutor(ApiClient api) => _api = api;

    /// <summary>Fetches the pending scripts and starts running them; returns once they are fetched.</summary>
    public async Task PollAndExecute(string agentId, string accessToken)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        var started = false;
        try
        {
            var answer = await _api.GetPendingScripts(agentId, accessToken);
            if (answer is not { ValueKind: JsonValueKind.Object } a || !a.TryGetProperty("scripts", out var list)
                || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0) return;
            var scripts = list.Deserialize<List<PendingScript>>(Json) ?? new();
            _log.Agent($"[Scripts] {scripts.Count} pending script(s)");
            started = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (var script in scripts.Where(s => !string.IsNullOrEmpty(s.ExecutionId)))
                    {
                        var result = await RunAsync(script);
                        _log.Agent($"[Scripts] {script.ExecutionId} ({script.Interpreter}) {result.Status} exit={result.ExitCode} in {result.DurationMs} ms");
                        await _api.ReportScriptResult(agentId, accessToken, script.ExecutionId, result);
                        await NatsEventPublisher.PublishScriptProgressAsync(script.ExecutionId, ScriptProgressStage.Unspecified,
                            result.Stdout, result.Stderr, result.ExitCode, (uint)result.DurationMs, result.Error);
                    }
                }
                catch (Exception ex) { _log.Error($"[Scripts] Batch failed: {ex.Message}"); }
                finally { Volatile.Write(ref _busy, 0); }
            });
        }
        finally
        {
            if (!started) Volatile.Write(ref _busy, 0);
        }
    }

    private async Task<ScriptResult> RunAsync(PendingScript script)
    {
        var sw = Stopwatch.StartNew();
        if (Interpreter(script.Interpreter) is not { } interpreter)
            return new ScriptResult("FAILED", -1, "", "", 0, $"unsupported interpreter '{script.Interpreter}'");
        var (exe, ext, argsBefore) = interpreter;
        var file = Path.Combine(Path.GetTempPath(), $"alrivio-script-{Guid.NewGuid():N}{ext}");
        try
        {
            await File.WriteAllTextAsync(file, script.Content ?? "");
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            foreach (var arg in argsBefore) psi.ArgumentList.Add(arg);
            psi.ArgumentList.Add(file);
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"{exe} did not start");
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            var timeout = script.TimeoutSeconds > 0 ? script.TimeoutSeconds : DefaultTimeoutSeconds;
            var timedOut = false;
            try { await proc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(timeout)).Token); }
            catch (OperationCanceledException)
            {
                timedOut = true;
                try { proc.Kill(entireProcessTree: true); } catch { }
                await proc.WaitForExitAsync();
            }
            return timedOut
                ? new ScriptResult("TIMEOUT", -1, await stdout, await stderr, sw.ElapsedMilliseconds, $"timed out after {timeout}s")
                : new ScriptResult(proc.ExitCode == 0 ? "COMPLETED" : "FAILED", proc.ExitCode, await stdout, await stderr, sw.ElapsedMilliseconds, null);
        }
        catch (Exception ex)
        {
            return new ScriptResult("FAILED", -1, "", "", sw.ElapsedMilliseconds, $"{exe}: {ex.Message}");
        }
        finally
        {
            try { File.Delete(file); } catch { }
        }
    }

    /// <summary>The program, script file extension and leading arguments for an interpreter name.</summary>
    private static (string Exe, string Ext, string[] Args)? Interpreter(string? name) => name?.ToLowerInvariant() switch
    {
        "powershell" => ("powershell.exe", ".ps1", new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File" }),
        "cmd" or "batch" => ("cmd.exe", ".cmd", new[] { "/c" }),
        "bash" => ("bash", ".sh", Array.Empty<string>()),
        "sh" => ("/bin/sh", ".sh", Array.Empty<string>()),
        "python" => (OperatingSystem.IsWindows() ? "python.exe" : "python3", ".py", Array.Empty<string>()),
        _ => null,
    };

    private sealed class PendingScript
    {
        public string ExecutionId { get; set; } = "";
        public string? Name { get; set; }
        public string? Interpreter { get; set; }
        public string? Content { get; set; }
        public int TimeoutSeconds { get; set; }
    }

    private sealed record ScriptResult(string Status, int ExitCode, string Stdout, string Stderr, long DurationMs, string? Error);
}
