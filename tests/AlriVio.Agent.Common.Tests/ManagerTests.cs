using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

public class ManagerTests
{
    [Fact]
    public void A_hot_disk_alerts_beside_a_cool_disk_of_the_same_model()
    {
        var evaluator = new AlertEvaluator();
        var bridge = new BridgeData { Disks =
        {
            new SmartDiskInfo { Model = "Disk A", TemperatureCelsius = 95 },
            new SmartDiskInfo { Model = "Disk A", TemperatureCelsius = 40 },
        } };

        // Temperature has no sustain window: the first reading enters alerting, the second fires.
        evaluator.Evaluate(new MetricsData(), null, bridge);
        var alerts = evaluator.Evaluate(new MetricsData(), null, bridge);

        var alert = Assert.Single(alerts, a => a.Type == "TEMP_HIGH_Disk A");
        Assert.Equal(95, alert.Value);
    }

    [Fact]
    public async Task Uninstall_runs_after_an_earlier_cancel()
    {
        var patches = new PatchManager(new ApiClient());
        var progress = new List<object>();
        patches.OnSendIpc = (type, payload) => { if (type == "PATCH_INSTALL_PROGRESS") progress.Add(payload); };
        patches.CancelInstall();

        // Without Windows Update the uninstall fails, but the KB is still attempted.
        await patches.TriggerUninstall(new List<string> { "KB5000001" });

        Assert.Contains(progress, p => p is PatchInstallProgressPayload { CurrentKb: "KB5000001", Status: "uninstalling" });
    }
}
