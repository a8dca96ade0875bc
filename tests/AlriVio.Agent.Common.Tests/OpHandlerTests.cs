using System.Diagnostics;
using System.Text.Json;
using Alrivio.Agent.V1;
using AlriVio.Agent.Common.Managers;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

/// <summary>The file, process and registry op handlers as the command transport calls them, on this (Linux) machine.</summary>
public class OpHandlerTests
{
    private static Task<HandlerOutcome> Run(ICommandHandler handler, CommandEnvelope envelope) =>
        handler.HandleAsync(envelope, CancellationToken.None);

    private static CommandEnvelope FileOp(string op, object args) =>
        new() { FileOp = new CmdFileOp { Op = op, ArgsJson = JsonSerializer.Serialize(args) } };

    private static CommandEnvelope ProcessOp(string op, object args) =>
        new() { ProcessOp = new CmdProcessOp { Op = op, ArgsJson = JsonSerializer.Serialize(args) } };

    private static CommandEnvelope RegistryOp(string argsJson) =>
        new() { RegistryOp = new CmdRegistryOp { Op = "enumerate", ArgsJson = argsJson } };

    [Fact]
    public async Task File_list_without_a_path_lists_the_drives_and_any_other_path_must_be_drive_rooted()
    {
        var handler = new FileOpHandler(Logger.Instance);

        var list = await Run(handler, FileOp("list", new { }));
        Assert.True(list.Success, list.ErrorMessage);
        var drive = JsonDocument.Parse(list.ResultJson!).RootElement.GetProperty("drives")[0];
        foreach (var key in new[] { "name", "type", "label", "totalBytes", "freeBytes", "isReady" })
            Assert.True(drive.TryGetProperty(key, out _), key);

        // A path that is not rooted (drive letter on Windows, "/" elsewhere) is refused before touching the disk.
        Assert.Equal("INVALID_ARGS", (await Run(handler, FileOp("stat", new { path = "tmp" }))).ErrorCode);
        Assert.Equal("INVALID_ARGS", (await Run(handler, FileOp("delete", new { path = "tmp/x" }))).ErrorCode);
    }

    [Fact]
    public async Task Process_kill_ends_a_throwaway_process_while_the_WMI_ops_fail_here()
    {
        var handler = new ProcessOpHandler(Logger.Instance);
        using var sleeper = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        try
        {
            var kill = await Run(handler, ProcessOp("kill", new { pid = sleeper.Id }));
            Assert.True(kill.Success, kill.ErrorMessage);
            Assert.Equal("{\"ok\":true}", kill.ResultJson);
            Assert.True(sleeper.WaitForExit(5000));
        }
        finally
        {
            if (!sleeper.HasExited) sleeper.Kill();
        }

        Assert.Equal("PROCESS_NOT_FOUND", (await Run(handler, ProcessOp("query", new { pid = int.MaxValue }))).ErrorCode);
        Assert.Equal("INVALID_ARGS", (await Run(handler, ProcessOp("kill", new { }))).ErrorCode);
        // list reads CPU through System.Management, which is Windows-only.
        Assert.Equal("PROCESS_ERROR", (await Run(handler, ProcessOp("list", new { }))).ErrorCode);
    }

    [Fact]
    public async Task Registry_args_and_hive_are_checked_before_the_registry_which_fails_here()
    {
        var handler = new RegistryOpHandler(Logger.Instance);
        Assert.Equal("INVALID_ARGS", (await Run(handler, RegistryOp("[\"HKEY_LOCAL_MACHINE\"]"))).ErrorCode);
        Assert.Equal("INVALID_HIVE", (await Run(handler, RegistryOp("{\"hive\":\"HKLM\"}"))).ErrorCode);
        Assert.Equal("REGISTRY_ERROR", (await Run(handler, RegistryOp("{\"hive\":\"HKEY_LOCAL_MACHINE\"}"))).ErrorCode);
    }
}
