using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Collectors;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// The machine and agent facts the heartbeat reports (SystemInfoCollector), shown as text with a
/// button that copies them to the clipboard for the IT team.
/// </summary>
public class SystemInfoWindow : Window
{
    public SystemInfoWindow()
    {
        Title = "System Info";
        Width = 480;
        Height = 520;
        Icon = TrayIconManager.LoadEmbeddedIcon();
        Background = Application.Current?.FindResource("BgPrimary") as Avalonia.Media.IBrush;

        string text;
        // If collecting or serializing throws, the window still opens. It then shows the host
        // name, the agent version and the exception message, so there is always text to read and
        // copy.
        try
        {
            text = JsonSerializer.Serialize(SystemInfoCollector.CollectSystemInfo(Constants.AgentVersion),
                new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex) { text = $"Host: {Environment.MachineName}\nAgent: v{Constants.AgentVersion}\n({ex.Message})"; }

        var copy = new Button { Content = "Copy to clipboard", HorizontalAlignment = HorizontalAlignment.Right };
        // The handler copies the text captured when the window was built. It does not collect the
        // information again.
        copy.Click += async (_, _) =>
        {
            if (Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
            copy.Content = "Copied";
        };
        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(copy, Dock.Bottom);
        panel.Children.Add(copy);
        panel.Children.Add(new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            FontFamily = new Avalonia.Media.FontFamily("monospace"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        Content = panel;
    }
}
