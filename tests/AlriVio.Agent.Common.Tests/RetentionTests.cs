using AlriVio.Agent.Common.Managers;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

public class RetentionTests
{
    /// <summary>
    /// RetentionManager sweeps only the Constants folders, so the test uses the agent's own log
    /// folder with uniquely named remote-session logs and removes them afterwards.
    /// </summary>
    [Fact]
    public void RunNow_deletes_a_stale_remote_session_log_and_keeps_a_fresh_one()
    {
        Directory.CreateDirectory(Constants.LogDir);
        var id = Guid.NewGuid().ToString("N");
        var stale = Path.Combine(Constants.LogDir, $"alrivio-remote-{id}-old.log");
        var fresh = Path.Combine(Constants.LogDir, $"alrivio-remote-{id}-new.log");
        File.WriteAllText(stale, "x");
        File.WriteAllText(fresh, "x");
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-31));
        try
        {
            new RetentionManager().RunNow();
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }
        finally
        {
            File.Delete(stale);
            File.Delete(fresh);
        }
    }
}
