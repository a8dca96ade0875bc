using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AlriVio.Agent.Tray.Chat;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// User-facing chat window. Shows the technician's name, a scrolling
/// conversation, and a reply box. Send via button or Enter.
///
/// The window opens near the top-right corner of the primary screen with a
/// compact default size and is shown in the taskbar like a normal app window.
/// </summary>
public partial class ChatWindow : Window
{
    private readonly ChatPipeClient _client;

    public ChatWindow(ChatPipeClient client)
    {
        InitializeComponent();
        _client = client;

        // Set window icon from embedded PNG so taskbar/alt-tab shows the branded chat icon.
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("chat-icon.png"));
            if (resourceName is not null)
            {
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream is not null)
                    Icon = new Avalonia.Controls.WindowIcon(stream);
            }
        }
        catch { /* icon is cosmetic — never block the window on failure */ }

        _client.Hello += OnHello;
        _client.IncomingMessage += OnIncoming;
        _client.Disconnected += OnDisconnected;

        SendButton.Click += async (_, _) => await SendCurrentInputAsync();

        InputBox.KeyDown += async (_, e) =>
        {
            // Shift+Enter is not treated as send. Setting Handled keeps the TextBox from also
            // processing the Enter.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                await SendCurrentInputAsync();
            }
        };

        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// Position & foreground the window once it has been realized, so we know the
    /// actual screen size. Tolerates multi-monitor setups by using Primary (falling
    /// back to the first screen).
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        try
        {
            var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            if (screen is not null)
            {
                var area = screen.WorkingArea;
                // Bounds can still be zero at this point, so fall back to the declared Height,
                // then to 480 when Height is unset (NaN). Width follows the same pattern with 380.
                var height = Bounds.Height > 0 ? Bounds.Height
                           : (double.IsNaN(Height) ? 480 : Height);
                var width = Bounds.Width > 0 ? Bounds.Width
                          : (double.IsNaN(Width) ? 380 : Width);

                int w = (int)width;
                int h = (int)height;
                const int margin = 24;
                // Offset from the right edge — leave room for the system tray
                // so the window doesn't visually overlap notification icons.
                const int trayAllowance = 140;

                // Right-align the window but keep trayAllowance px clear of the right edge;
                // Math.Max clamps to the left edge when the work area is narrower than the window
                // plus allowance. E.g. area 1920 wide, w 380: x = area.X + 1400.
                int x = area.X + Math.Max(0, area.Width - w - trayAllowance);
                int y = area.Y + 64; // ~64 px below top of desktop area, doesn't overlap title strip on most setups
                // If the window would extend past the bottom of the work area, pull it up so it
                // ends margin px above the bottom, or pin it to the top if it is taller than the
                // area.
                if (y + h > area.Y + area.Height)
                {
                    y = area.Y + Math.Max(0, area.Height - h - margin);
                }

                Position = new PixelPoint(x, y);
            }
        }
        catch
        {
            // Positioning is cosmetic — never let it block the window from opening.
        }

        // Always force foreground on open, even if another maximized app is focused.
        Topmost = true;
        // Topmost is cleared only after the Background-priority post runs, so the window jumps
        // above other apps once without staying pinned above them.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Topmost = false;
            Activate();
        }, Avalonia.Threading.DispatcherPriority.Background);

        InputBox.Focus();
    }

    /// <summary>
    /// Unsubscribing on close keeps the client from holding this window alive and posting updates
    /// to a closed window.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _client.Hello -= OnHello;
        _client.IncomingMessage -= OnIncoming;
        _client.Disconnected -= OnDisconnected;
    }

    private void OnHello(string technician)
    {
        // The client events may arrive off the UI thread, so every control update is marshalled
        // through the dispatcher.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            TechnicianText.Text = technician;
        });
    }

    private void OnIncoming(string text)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            AppendBubble(text, fromOperator: true);
            // If the window is hidden, re-show and raise it when a new message arrives.
            if (!IsVisible)
            {
                Show();
            }
            try { Activate(); } catch { }
        });
    }

    /// <summary>Public helper to append an incoming message as a bubble.</summary>
    public void AppendIncoming(string text) => AppendBubble(text, fromOperator: true);

    private void OnDisconnected()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            AppendSystemNote("Remote session ended — chat is read-only.");
            SendButton.IsEnabled = false;
            InputBox.IsEnabled = false;
        });
    }

    private async Task SendCurrentInputAsync()
    {
        var text = InputBox.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // Clearing the box and showing the bubble before the await means a second Enter during a
        // slow send cannot resend the same text.
        InputBox.Text = string.Empty;
        AppendBubble(text, fromOperator: false);
        // Any exception from SendReplyAsync propagates to the async handlers that call this
        // method. The bubble has already been added by then.
        await _client.SendReplyAsync(text);
    }

    private void AppendBubble(string text, bool fromOperator)
    {
        var bubble = new Border
        {
            Classes = { "message", fromOperator ? "from-operator" : "from-user" },
            Child = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    new TextBlock { Text = text, Classes = { "body" } },
                    new TextBlock
                    {
                        Text = DateTime.Now.ToString("HH:mm"),
                        Classes = { "timestamp" },
                        HorizontalAlignment = fromOperator
                            ? Avalonia.Layout.HorizontalAlignment.Left
                            : Avalonia.Layout.HorizontalAlignment.Right
                    }
                }
            }
        };

        MessagesPanel.Children.Add(bubble);
        // Scrolling is deferred to Background priority so layout has already measured the new
        // bubble, and ScrollToEnd reaches the actual bottom.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Scroll.ScrollToEnd(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void AppendSystemNote(string text)
    {
        var note = new TextBlock
        {
            Text = text,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            FontSize = 10,
            Foreground = Brushes.Gray,
            Margin = new Avalonia.Thickness(0, 8, 0, 4),
            FontStyle = Avalonia.Media.FontStyle.Italic
        };
        MessagesPanel.Children.Add(note);
    }
}
