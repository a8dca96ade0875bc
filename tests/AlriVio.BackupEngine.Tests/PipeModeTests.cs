using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Service;
using Xunit;

// The pipe test points TMPDIR (where pipes are sockets) at a folder of its own while it runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriVio.BackupEngine.Tests;

/// <summary>
/// The engine's --pipe mode against the service's own BackupManager, which starts the engine built
/// beside the tests: a backup job, a storage test and a file list go through the AlriVioBackup pipe.
/// </summary>
public sealed class PipeModeTests
{
    [Fact]
    public async Task BackupOverThePipeCompletesAtTheManagerWhichThenListsItsFiles()
    {
        var root = Directory.CreateTempSubdirectory("engine-pipe-").FullName;
        var tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", root); // the pipes of this run stay apart from other runs
        var planId = "pipe-test-" + Guid.NewGuid().ToString("N")[..8];
        var saved = new[] { Constants.BackupStatePath, Constants.BackupConfigPath }
            .Select(p => (Path: p, Bytes: File.Exists(p) ? File.ReadAllBytes(p) : null)).ToList();
        try
        {
            var large = Path.Combine(root, "src", "large.bin");
            Directory.CreateDirectory(Path.Combine(root, "src", "a"));
            File.WriteAllBytes(large, RandomNumberGenerator.GetBytes(2_000_000));
            File.WriteAllText(Path.Combine(root, "src", "a", "nested.txt"), "nested");
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var sourcePaths = new[] { Path.Combine(root, "src") };
            var plan = new
            {
                planId, enabled = true, storageType = "local", storageConfig = new { localPath = Path.Combine(root, "target") },
                encryptionKey = key, manifestEncryptionKey = key
            };
            using var agentPipe = new PipeServer();
            agentPipe.Start();
            using var backup = new BackupManager();
            backup.SetAgentPipe(agentPipe);
            await backup.HandleConfigPushAsync(Command(plan), default);

            // The command carries the plan's folders; its storage and keys come from the pushed plan.
            await backup.HandleStartAsync(Command(new { jobId = "job-1", planId, backupTypes = new[] { "file_folder" }, sourcePaths }), default);
            for (var i = 0; i < 600 && (backup.ActiveJobId is not null || backup.CurrentStatus is "n/a" or "running"); i++)
                await Task.Delay(100);
            Assert.Equal("success", backup.CurrentStatus);
            Assert.Equal("0.60.21", backup.EngineVersion);

            await backup.HandleTestStorageAsync(Command(new { testId = "t1", planId }), default);
            var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => backup.HandleTestStorageAsync(Command(new { testId = "t2", storageType = "ftp" }), default));
            Assert.Contains("Unknown storage provider: ftp", failed.Message);

            // The files as the tray gets them (BACKUP_SNAPSHOT_MANIFEST_RESP), from the engine's FILE_LIST.
            await using var tray = new NamedPipeClientStream(".", Constants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await tray.ConnectAsync(5000);
            for (var i = 0; i < 50 && !agentPipe.HasClients; i++) await Task.Delay(100);
            await backup.SendSnapshotManifestResponse("job-1");
            using var reader = new StreamReader(tray);
            IpcMessage? msg;
            do msg = IpcMessage.Deserialize(await reader.ReadLineAsync() ?? "{}");
            while (msg?.Type != IpcTypes.BackupSnapshotManifestResp);
            var files = msg.GetPayload<BackupSnapshotManifestResponse>()!;
            Assert.Null(files.Error);
            Assert.Equal(2, files.Files.Count);
            Assert.Equal(2_000_000, files.Files.Single(f => f.Path == large).Size);

            await backup.GracefulStopAsync(TimeSpan.FromSeconds(10));
            Assert.False(backup.IsRunning);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmpDir);
            foreach (var (path, bytes) in saved)
                if (bytes is null) File.Delete(path); else File.WriteAllBytes(path, bytes);
            foreach (var f in Directory.EnumerateFiles(Constants.BackupStateDir, $"*{planId}*", SearchOption.AllDirectories)) File.Delete(f);
            Directory.Delete(root, true);
        }
    }

    private static JsonElement Command(object command) => JsonSerializer.SerializeToElement(new { command });
}
