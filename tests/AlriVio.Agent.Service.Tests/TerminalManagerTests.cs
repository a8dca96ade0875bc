using System.Text;
using AlriVio.Agent.Common;
using Xunit;

namespace AlriVio.Agent.Service.Tests;

public class TerminalManagerTests
{
    [Fact]
    public async Task A_terminal_session_runs_the_input_it_is_given_and_reports_output_and_exit()
    {
        using var terminals = new TerminalManager(new ApiClient());
        var output = new StringBuilder();
        var exit = new TaskCompletionSource<int>();

        Assert.True(terminals.Open("t1", 80, 24, d => { lock (output) output.Append(d); }, c => exit.TrySetResult(c)));
        Assert.False(terminals.Open("t1", 80, 24, _ => { }, _ => { })); // one shell per session id
        Assert.True(terminals.Input("t1", "echo sum $((2+3))\nexit 5\n"));

        Assert.Equal(5, await exit.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        lock (output) Assert.Contains("sum 5", output.ToString());
        Assert.False(terminals.Input("t1", "echo gone\n")); // the session ended with its shell
    }
}
