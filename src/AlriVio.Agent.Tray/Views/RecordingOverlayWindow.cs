using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// Small always-on-top notice shown while a technician records the remote session
/// (RECORDING_NOTIFY with active = true); App closes it when recording stops.
/// </summary>
public class RecordingOverlayWindow : Window
{
    public RecordingOverlayWindow(string? technicianName)
    {
        Title = "Recording";
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        CanResize = false;
        ShowInTaskbar = false;
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = TrayIconManager.LoadEmbeddedIcon();
        Background = Application.Current?.FindResource("ErrorStrongBrush") as IBrush;
        var who = string.IsNullOrWhiteSpace(technicianName) ? "A technician" : technicianName;
        Content = new TextBlock
        {
            Text = $"● {who} is recording this session",
            Margin = new Thickness(14, 8),
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
