using System.Reflection;
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.Views.Tabs;

namespace AlriVio.Agent.Tray.Tests;

public class ServiceMessageTests
{
    /// <summary>A line from the service, handed to the pipe's subscribers as the pipe does.</summary>
    private static void Receive(string line) =>
        ((Action<IpcMessage>)typeof(PipeClient).GetField("OnMessage", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Program.Pipe)!)
            (IpcMessage.Deserialize(line)!);

    [AvaloniaFact]
    public void The_bundle_the_service_made_shows_on_the_bundle_button()
    {
        var tab = new ComputerTabView();
        new Window { Content = tab }.Show();
        Receive("""{"type":"DIAGNOSTICS_READY","payload":{"path":"/usr/share/AlriVio/diagnostics/diag-1.zip"}}""");
        Dispatcher.UIThread.RunJobs();

        var button = NameScope.GetNameScope(tab)!.Find<Button>("BtnBundle")!;
        Assert.Contains(((Panel)button.Content!).Children.OfType<TextBlock>(), t => t.Text == "diag-1.zip");
        Assert.Equal("/usr/share/AlriVio/diagnostics/diag-1.zip", ToolTip.GetTip(button));
    }
}
