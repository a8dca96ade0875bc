using Avalonia;
using Avalonia.Controls;
using AlriVio.Agent.Common;
using AlriVio.Agent.Tray.Views;

namespace AlriVio.Agent.Tray;

/// <summary>
/// The resident tray icon: click or "Open" opens the dashboard, the tooltip follows the last
/// status from the service and the open support tickets.
/// </summary>
public static class TrayIconManager
{
    private static TrayIcon? _icon;

    public static Action? OnOpenDashboard { get; set; }

    /// <summary>
    /// _icon is replaced on each call. Refresh only updates the icon from the latest Create.
    /// </summary>
    public static TrayIcon Create()
    {
        var open = new NativeMenuItem("Open");
        open.Click += (_, _) => OnOpenDashboard?.Invoke();
        var help = new NativeMenuItem("Help & Diagnostics") { Menu = new NativeMenu() };
        help.Menu.Add(MenuItem("Guard settings", () => new GuardSettingsWindow()));
        help.Menu.Add(MenuItem("Portal settings", () => new PortalSettingsWindow()));
        help.Menu.Add(MenuItem("⚠ Uninstall AlriVio Agent", () => new UninstallConfirmWindow()));

        _icon = new TrayIcon
        {
            Icon = LoadEmbeddedIcon(),
            Menu = new NativeMenu { open, help },
            IsVisible = true,
        };
        _icon.Clicked += (_, _) => OnOpenDashboard?.Invoke();
        // Registering the icon on the application is what attaches it to the app's lifetime.
        if (Application.Current is { } app) TrayIcon.SetIcons(app, new TrayIcons { _icon });
        Refresh();
        return _icon;
    }

    private static NativeMenuItem MenuItem(string header, Func<Window> create)
    {
        var item = new NativeMenuItem(header);
        // Each click builds a new window, so repeated clicks open several copies.
        item.Click += (_, _) => create().Show();
        return item;
    }

    public static void Refresh()
    {
        // Called before Create, Refresh does nothing.
        if (_icon is null) return;
        var s = Program.LastStatus;
        // Null status is tested first, then enrollment, then pause: a paused, unenrolled device
        // shows "Not enrolled".
        var state = s is null ? "Connecting to the agent service…"
            : !s.Enrolled ? "Not enrolled"
            : s.Paused ? "Paused"
            : "Online";
        var tickets = 0;
        // An unreadable snapshot counts as zero tickets. With 2 open: "AlriVio Agent — Online · 2
        // open ticket(s)".
        try { tickets = CredentialStore.LoadSupportTicketsSnapshot()?.TotalActive ?? 0; } catch { }
        _icon.ToolTipText = tickets > 0 ? $"AlriVio Agent — {state} · {tickets} open ticket(s)" : $"AlriVio Agent — {state}";
    }

    /// <summary>The tray icon shipped in the assembly, also used as the windows' icon; null if missing.</summary>
    public static WindowIcon? LoadEmbeddedIcon()
    {
        using var stream = typeof(TrayIconManager).Assembly.GetManifestResourceStream("AlriVio.Agent.Tray.Assets.tray-icon.png");
        return stream is null ? null : new WindowIcon(stream);
    }
}
