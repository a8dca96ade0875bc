using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// The dashboard: hosts the six tabs and feeds them the service's status, branding and tab
/// policy. Opens on the Enrollment tab while the computer is not enrolled.
/// </summary>
public partial class MainWindow : Window
{
    private bool? _enrolled;

    public MainWindow()
    {
        InitializeComponent();
        Icon = TrayIconManager.LoadEmbeddedIcon();
        EnrollmentTab.Completed += (_, _) => Tabs.SelectedItem = ComputerItem;
        Program.Pipe.OnMessage += OnPipeMessage;
        Closed += (_, _) => Program.Pipe.OnMessage -= OnPipeMessage;

        SetRemoteSessionActive(Program.RemoteSessionActive);
        if (Program.LastStatus is { } status) ApplyStatus(status);
        else if (CredentialStore.Load() is null) Tabs.SelectedItem = EnrollmentItem;
    }

    private void OnPipeMessage(IpcMessage msg)
    {
        switch (msg.Type)
        {
            case "STATUS_UPDATE":
                if (msg.GetPayload<StatusPayload>() is { } status)
                    Dispatcher.UIThread.Post(() => ApplyStatus(status));
                break;
            case "BRANDING_UPDATE":
                if (msg.GetPayload<BrandingUpdatePayload>() is { } b)
                    Dispatcher.UIThread.Post(() =>
                    {
                        ComputerTab.ApplyBranding(b.DisplayName ?? "");
                        PortalTab.ApplyBranding(b.DisplayName, b.PortalUserEmail);
                        SupportTab.ApplyBranding(b.DisplayName, b.Phone, b.Email, b.Hours);
                    });
                break;
            case "UI_TABS_UPDATE":
                if (msg.GetPayload<UiTabsPayload>() is { } tabs)
                    Dispatcher.UIThread.Post(() => ApplyTabs(tabs));
                break;
        }
    }

    private void ApplyStatus(StatusPayload s)
    {
        ComputerTab.ApplyStatus(s, s.Enrolled);
        ComputerTab.ApplyEnrollmentState(s.Enrolled, s.AgentId);
        PortalTab.SetEnrollmentEnabled(s.Enrolled);
        SupportTab.SetEnrollmentEnabled(s.Enrolled);
        // Only on the change to not enrolled: a later status must not unlock the code box while a
        // submitted code is being processed.
        if (!s.Enrolled && _enrolled != false)
        {
            EnrollmentTab.EnableInput();
            Tabs.SelectedItem = EnrollmentItem;
        }
        _enrolled = s.Enrolled;
    }

    /// <summary>Keys of the policy that name a tab (computer, backup, ...) show or hide it.</summary>
    private void ApplyTabs(UiTabsPayload policy)
    {
        var items = new Dictionary<string, TabItem>(StringComparer.OrdinalIgnoreCase)
        {
            ["computer"] = ComputerItem, ["backup"] = BackupItem, ["enrollment"] = EnrollmentItem,
            ["portal"] = PortalItem, ["privacy"] = PrivacyItem, ["support"] = SupportItem,
        };
        foreach (var (key, visible) in policy.Tabs)
            if (items.TryGetValue(key, out var item)) item.IsVisible = visible;
        ComputerTab.SetPulseEnabled(ComputerItem.IsVisible);
        SupportTab.SetPulseEnabled(SupportItem.IsVisible);
    }

    public void SetRemoteSessionActive(bool active) => RemoteSessionBanner.IsVisible = active;

    /// <summary>Places the window in the bottom-right corner of the primary screen's work area.</summary>
    public void AnchorBottomRight()
    {
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        var gap = (int)(12 * scale);
        Position = new PixelPoint(area.X + area.Width - (int)(Width * scale) - gap,
                                  area.Y + area.Height - (int)(Height * scale) - gap);
    }
}
