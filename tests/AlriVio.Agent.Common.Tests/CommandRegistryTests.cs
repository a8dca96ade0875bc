using Alrivio.Agent.V1;
using AlriVio.Agent.Common.Managers;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

public class CommandRegistryTests
{
    [Fact]
    public async Task Each_case_reaches_its_handler_and_a_second_handler_for_a_case_is_refused()
    {
        var log = Logger.Instance;
        var registry = new CommandHandlerRegistry();
        registry.Register(new RestartHandler(log));
        registry.Register(new LogLevelHandler(log));
        registry.Register(new FileOpHandler(log));

        async Task<HandlerOutcome> Dispatch(CommandEnvelope env) =>
            await registry.GetHandler(env.CommandCase)!.HandleAsync(env, CancellationToken.None);

        Assert.True((await Dispatch(new CommandEnvelope { Restart = new RestartCommand() })).Success);
        Assert.Equal("INVALID_LEVEL", (await Dispatch(new CommandEnvelope { SetLogLevel = new SetLogLevelCommand { Level = "loud", TtlSeconds = 60 } })).ErrorCode);
        Assert.Equal("INVALID_ARGS", (await Dispatch(new CommandEnvelope { FileOp = new CmdFileOp { Op = "list", ArgsJson = "{oops" } })).ErrorCode);

        // No handler: the caller replies itself.
        Assert.Null(registry.GetHandler(CommandEnvelope.CommandOneofCase.PatchScan));
        Assert.Contains("log.write", registry.Capabilities);
        Assert.Contains("lifecycle.restart", registry.Capabilities);

        Assert.Throws<InvalidOperationException>(() => registry.Register(new RestartHandler(log)));
    }
}
