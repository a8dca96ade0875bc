using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.Views;

namespace AlriVio.Agent.Tray;

/// <summary>
/// Entry point of the tray app: one instance per user session, talking to the service over the
/// agent pipe. State every window reads is kept here.
/// </summary>
public static class Program
{
    public static PipeClient Pipe { get; } = new();

    /// <summary>The last STATUS_UPDATE from the service; null until the first one arrives.</summary>
    public static StatusPayload? LastStatus { get; private set; }

    public static bool RemoteBadgeEnabled { get; set; } = true;
    public static bool RemoteSessionActive { get; set; }
    public static ConnectionBadgeWindow? ConnectionBadge { get; set; }

    [STAThread]
    public static void Main(string[] args)
    {
        using var instance = new Mutex(true, @"Local\AlriVioAgentTray", out var firstInstance);
        if (!firstInstance) return;

        // Subscribed before App's own handler, so LastStatus is current when App refreshes the icon.
        Pipe.OnMessage += msg =>
        {
            if (msg.Type == "STATUS_UPDATE" && msg.GetPayload<StatusPayload>() is { } status)
                LastStatus = status;
        };

        var agent = new AgentService();
        BuildAvaloniaApp()
            // Posted, so the pipe starts once the UI loop runs, after App has subscribed in
            // OnFrameworkInitializationCompleted: the service's burst on connect is sent only once.
            .AfterSetup(_ => Dispatcher.UIThread.Post(() =>
            {
                Pipe.Start();
                agent.Start();
            }))
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        agent.Stop();
        Pipe.Dispose();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
