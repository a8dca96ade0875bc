using System.Text.Json;
using AlriVio.Agent.Common;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

/// <summary>
/// BackupManager against a stand-in engine (a Python script put where the service looks for the
/// engine) that speaks the pipe protocol of BackupManager.cs: AUTH with the token from stdin, READY,
/// then PROGRESS and JOB_COMPLETE for each BACKUP_JOB; with FAKE_ENGINE_CRASH_MARKER set it dies on
/// its first job.
/// </summary>
public class BackupManagerTests
{
    /// <summary>
    /// The script reads the token from the first stdin line and the pipe name from the argument
    /// after --pipe. It connects to the Unix socket .NET uses for that named pipe ($TMPDIR or /tmp,
    /// then CoreFxPipe_ plus the name). With the marker variable set, the first job creates the
    /// marker and exits with code 7 before any PROGRESS, so only a later engine process completes
    /// the job.
    /// </summary>
    private const string FakeEngine = """
#!/usr/bin/env python3
import json, os, socket, sys
token = sys.stdin.readline().strip()
name = sys.argv[sys.argv.index('--pipe') + 1]
marker = os.environ.get('FAKE_ENGINE_CRASH_MARKER')
s = socket.socket(socket.AF_UNIX)
s.connect(os.path.join(os.environ.get('TMPDIR', '/tmp'), 'CoreFxPipe_' + name))
f = s.makefile('rw', encoding='utf-8', newline='\n')
def send(kind, payload):
    f.write(json.dumps({'type': kind, 'payload': payload}) + '\n')
    f.flush()
send('AUTH', {'token': token})
send('READY', {'version': '9.9.9'})
for line in f:
    msg = json.loads(line)
    if msg['type'] == 'BACKUP_JOB':
        job = msg['payload']['jobId']
        if marker and not os.path.exists(marker):
            open(marker, 'w').close()
            os._exit(7)
        send('PROGRESS', {'jobId': job, 'bytesProcessed': 5, 'totalBytes': 10})
        send('JOB_COMPLETE', {'jobId': job, 'success': True, 'totalBytes': 10, 'totalFiles': 2, 'durationSeconds': 1})
    elif msg['type'] == 'SHUTDOWN':
        break
""";

    private static PreservedFile InstallFakeEngine()
    {
        // The PreservedFile is taken before the write so that whatever was at the engine path is
        // put back on dispose.
        var path = Path.Combine(AppContext.BaseDirectory, "AlriVio.BackupEngine");
        var keep = new PreservedFile(path);
        File.WriteAllText(path, FakeEngine);
        // Without the execute bit the service cannot start the script; group and others get no
        // access.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return keep;
    }

    private static async Task RunJobToTheEnd(BackupManager backup, string jobId)
    {
        var root = JsonSerializer.SerializeToElement(new { command = new { jobId, planId = "p1", triggerType = "manual" } });
        await backup.HandleStartAsync(root, CancellationToken.None);
        // Polls for up to 300 × 100 ms = 30 s until no job is active and the status is neither
        // "n/a" nor "running". A timeout ends the loop without failing, which leaves the asserts
        // that follow to fail.
        for (var i = 0; i < 300 && (backup.ActiveJobId is not null || backup.CurrentStatus is "n/a" or "running"); i++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task A_backup_command_runs_in_the_engine_over_the_pipe_and_ends_with_its_result()
    {
        using var engine = InstallFakeEngine();
        using var state = new PreservedFile(Constants.BackupStatePath);
        using var backup = new BackupManager();

        await RunJobToTheEnd(backup, "job-1");

        Assert.Equal("success", backup.CurrentStatus);
        Assert.Equal("9.9.9", backup.EngineVersion);
        Assert.NotNull(backup.LastCompletedAt);
        // The engine outlives the job; only GracefulStopAsync makes IsRunning false.
        Assert.True(backup.IsRunning);
        await backup.GracefulStopAsync(TimeSpan.FromSeconds(5));
        Assert.False(backup.IsRunning);
    }

    [Fact]
    public async Task An_engine_that_dies_during_a_job_is_started_again_and_gets_the_job_again()
    {
        // A fresh name for each run, so a marker left behind by an earlier run cannot skip the
        // crash.
        var marker = Path.Combine(Path.GetTempPath(), $"engine-crash-{Guid.NewGuid():N}");
        // Set before the manager starts so that the engine processes it launches inherit it.
        Environment.SetEnvironmentVariable("FAKE_ENGINE_CRASH_MARKER", marker);
        using var engine = InstallFakeEngine();
        using var state = new PreservedFile(Constants.BackupStatePath);
        using var backup = new BackupManager();
        try
        {
            await RunJobToTheEnd(backup, "job-2");

            Assert.True(File.Exists(marker)); // the first engine died on the job
            Assert.Equal("success", backup.CurrentStatus);
            await backup.GracefulStopAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            // Cleared in finally so that engines started by later tests in this process do not
            // crash.
            Environment.SetEnvironmentVariable("FAKE_ENGINE_CRASH_MARKER", null);
            File.Delete(marker);
        }
    }
}
