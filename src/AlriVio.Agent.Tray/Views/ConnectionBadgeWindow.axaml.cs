using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlriVio.Agent.Common.Ipc;
using System;
using System.Linq;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// Floating badge that shows who is connected, on which ticket, and for how
/// long. Docked against the right edge of the primary screen and auto-collapsed
/// to a small handle after <see cref="AutoHideAfter"/>; it re-expands instantly
/// whenever the pointer touches that handle.
///
/// The window is a borderless transparent overlay; only the inner panel is
/// coloured so the badge reads as a floating pill. Clicking <see cref="CloseButton"/>
/// raises <see cref="CloseSessionRequested"/> and closes the badge; the host app
/// decides what to do with the request.
/// </summary>
public partial class ConnectionBadgeWindow : Window
{
    /// <summary>
    /// Delay before the expanded badge collapses into the small handle.
    /// </summary>
    private static readonly TimeSpan AutoHideAfter = TimeSpan.FromSeconds(3);

    private DateTime _startedAtLocal = DateTime.MinValue;
    private DispatcherTimer? _elapsedTimer;
    private DispatcherTimer? _autoHideTimer;
    private ActiveSessionPayload? _session;

    // Screen bounds the badge was anchored to. Re-anchoring is skipped while the
    // display topology is unchanged, so any user-dragged Y survives across the
    // per-second elapsed-timer ticks.
    private Avalonia.PixelRect _anchoredWorkArea;
    private bool _anchored;

    // Vertical drag state. The badge keeps its right edge glued to the screen;
    // dragging moves it along the screen's height only. A remembered Y survives
    // timer re-anchors so the badge does not snap back to the default spot.
    private bool _dragging;
    private int _grabScreenOffsetY;
    private bool _userPinnedY;
    private int _userY;

    public event Action<string>? CloseSessionRequested;

    public ConnectionBadgeWindow()
    {
        InitializeComponent();
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
        CloseButton.Click += (_, _) =>
        {
            // With no session applied, the badge just closes and raises no request.
            if (_session is not null)
            {
                CloseSessionRequested?.Invoke(_session.SessionId);
            }
            // Any exception from Close is swallowed, so the click handler never throws.
            try { Close(); } catch { }
        };

        CollapsedHandle.PointerPressed += (_, _) => ShowExpanded();
        // Hovering over the handle or pressing it both re-expand the badge.
        CollapsedHandle.PointerEntered += (_, _) => ShowExpanded();

        // Drag to reposition. Only the pill panel (not the close button) starts a drag.
        ExpandedPanel.PointerPressed += OnBadgePointerPressed;
        ExpandedPanel.PointerMoved += OnBadgePointerMoved;
        ExpandedPanel.PointerReleased += OnBadgePointerReleased;
    }

    public void Apply(ActiveSessionPayload session)
    {
        _session = session;
        // RoundtripKind keeps a trailing UTC or offset marker, so ToLocalTime converts correctly
        // instead of treating the time as local.
        if (DateTime.TryParse(session.StartedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
        {
            _startedAtLocal = parsed.ToLocalTime();
        }
        else
        {
            // An unparsable start time counts from now, so elapsed begins at 0:00.
            _startedAtLocal = DateTime.Now;
        }

        RefreshText();
        ShowExpanded();
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        AnchorToPrimaryScreen();

        // Tick the elapsed label. Plenty fine at 1 Hz since we only render H:MM:SS.
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) =>
        {
            RefreshText();
            ReanchorIfDisplayChanged();
        };
        _elapsedTimer.Start();

        ShowExpanded();
    }

    private void AnchorToPrimaryScreen()
    {
        try
        {
            var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            if (screen is null)
            {
                return;
            }

            var area = screen.WorkingArea;
            var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
            // Width and Height are in device-independent units while Position is in screen pixels.
            // For example, 460 wide at scaling 1.5 gives 690 pixels.
            var badgeWidth = (int)(Width * scale);
            var badgeHeight = (int)(Height * scale);
            // ~24 of the window's own pixels of breathing room above the taskbar
            // so the handle half is never partially clipped below the work area.
            var gap = (int)(24 * scale);
            // Puts the window's right edge flush with the work area's right edge.
            var x = area.X + area.Width - badgeWidth;
            var defaultY = area.Y + area.Height - badgeHeight - gap;
            // A dragged position is re-clamped here, so a taskbar or resolution change can push
            // the pinned badge back inside the new work area without losing the pin.
            var y = _userPinnedY ? ClampYToWorkingArea(_userY) : defaultY;
            Position = new Avalonia.PixelPoint(x, y);
            _anchoredWorkArea = area;
            _anchored = true;
        }
        catch
        {
            // Don't block the window if the platform refuses: Avalonia picks a default.
        }
    }

    /// <summary>Clamp a top-left Y so the badge stays fully within the work area.</summary>
    private int ClampYToWorkingArea(int y)
    {
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null)
        {
            return y;
        }

        var area = screen.WorkingArea;
        var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        int badgeHeight = (int)(Height * scale);
        int maxY = area.Y + area.Height - badgeHeight;
        // If the badge is taller than the work area, Math.Max wins and the top sticks to area.Y.
        return Math.Max(area.Y, Math.Min(y, maxY));
    }

    private void OnBadgePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Let the embedded close button receive its own press; only drag the pill itself.
        if (CloseButton.IsPointerOver)
        {
            return;
        }

        var props = e.GetCurrentPoint(this).Properties;
        if (!props.IsLeftButtonPressed)
        {
            return;
        }

        _dragging = true;
        // Records how far below the window's top edge the pointer grabbed, in screen pixels, so
        // the same spot stays under the cursor while dragging. For example, pointer at 900 with
        // the window top at 870 gives 30; moving the pointer to 800 puts the top at 770.
        _grabScreenOffsetY = this.PointToScreen(e.GetPosition(this)).Y - Position.Y;
        // Capturing keeps move and release events coming even when the pointer leaves the panel
        // mid-drag.
        e.Pointer.Capture(ExpandedPanel);
        // Auto-hide is paused while dragging. The release handler restarts it through
        // ShowExpanded.
        _autoHideTimer?.Stop();
    }

    private void OnBadgePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        // PointToScreen keeps the mapping stable even as the window is moved.
        var screenY = this.PointToScreen(e.GetPosition(this)).Y;
        var newY = ClampYToWorkingArea(screenY - _grabScreenOffsetY);
        Position = new Avalonia.PixelPoint(Position.X, newY);
        _userY = newY;
        _userPinnedY = true;
    }

    private void OnBadgePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        e.Pointer.Capture(null);
        ShowExpanded();
    }

    private void ReanchorIfDisplayChanged()
    {
        // Re-snap only when the work area actually moves (taskbar grew/shrank,
        // a screen was connected, etc).
        try
        {
            var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            if (screen is null)
            {
                return;
            }

            // The layout is rebuilt only when the work area bounds differ. On equal bounds nothing
            // moves, so the per-second tick never undoes a drag.
            if (!_anchored || screen.WorkingArea != _anchoredWorkArea)
            {
                AnchorToPrimaryScreen();
            }
        }
        catch
        {
            // Ignore: no screen available, badge will keep its last position.
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Both timers are stopped so no tick touches the window after it has closed.
        _elapsedTimer?.Stop();
        _elapsedTimer = null;
        _autoHideTimer?.Stop();
        _autoHideTimer = null;
    }

    private void ShowExpanded()
    {
        ExpandedPanel.IsVisible = true;
        CollapsedHandle.IsVisible = false;
        // Each call replaces the timer, so the badge collapses AutoHideAfter seconds after the
        // most recent expansion, and a stale tick from an earlier timer cannot fire.
        _autoHideTimer?.Stop();
        _autoHideTimer = new DispatcherTimer { Interval = AutoHideAfter };
        _autoHideTimer.Tick += (_, _) => Collapse();
        _autoHideTimer.Start();
    }

    private void Collapse()
    {
        _autoHideTimer?.Stop();
        _autoHideTimer = null;
        ExpandedPanel.IsVisible = false;
        CollapsedHandle.IsVisible = true;
    }

    private void RefreshText()
    {
        if (_session is null)
        {
            return;
        }

        var op = string.IsNullOrWhiteSpace(_session.OperatorName) ? "Tehnician" : _session.OperatorName;
        LineOneText.Text = $"{op} este conectat";

        // MinValue means Apply has not set a start time yet.
        var startedLocal = _startedAtLocal == DateTime.MinValue ? "--:--" : _startedAtLocal.ToString("HH:mm");
        var ticket = _session.TicketSeq is int seq ? $"Tichet #{seq}" : "Fără tichet";
        // Clamped at zero so a start time slightly in the future, from clock skew, never shows a
        // negative duration.
        var elapsedSec = _startedAtLocal == DateTime.MinValue ? 0 : Math.Max(0, (int)(DateTime.Now - _startedAtLocal).TotalSeconds);
        // Hours appear only from one hour on. For example, 3725 s shows as "1:02:05" and 125 s as
        // "2:05".
        var elapsed = elapsedSec >= 3600
            ? $"{elapsedSec / 3600}:{(elapsedSec % 3600) / 60:D2}:{elapsedSec % 60:D2}"
            : $"{elapsedSec / 60}:{elapsedSec % 60:D2}";
        LineTwoText.Text = $"Conectat la {startedLocal} · {ticket} · {elapsed}";
    }
}
