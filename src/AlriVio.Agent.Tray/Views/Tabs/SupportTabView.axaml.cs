using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics;
using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class SupportTabView : UserControl
{
    private readonly Logger _log = Logger.Instance;

    // v0.54.0 — track last-rendered snapshot so we can re-render on
    // dismiss without waiting for the next server push. null until the
    // first SUPPORT_TICKETS_SYNC or cached snapshot arrives.
    private System.Collections.Generic.List<SupportTicketEntry>? _lastSnapshot;
    private int _lastTotalActive;

    // v0.59.17 / v0.58.1 — per-ticket "I've seen this" set. Persisted in
    // the support tickets snapshot kept by CredentialStore so restarts
    // don't bring dismissed cards back. Loaded in the ctor and pruned on
    // every SUPPORT_TICKETS_SYNC (server doesn't track dismiss state —
    // it's a local UX hint).
    private System.Collections.Generic.HashSet<string> _dismissedTicketIds = new();

    private string _mspPhone = "";
    private string _mspEmail = "";

    // Exposed to TrayApplication so it can hide the pulse indicator when the
    // Support tab is hidden.
    public void SetPulseEnabled(bool enabled)
    {
        if (StatusPulse != null) StatusPulse.IsVisible = enabled;
    }

    public SupportTabView()
    {
        InitializeComponent();
        T.Apply(this);

        // v0.59.17 — restore the persisted dismissed-ticket set so the
        // first paint already hides dismissed cards.
        _dismissedTicketIds = LoadDismissedSet();

        // Pipe messages are handled off the UI thread, so each handler is posted to the dispatcher
        // before it touches controls.
        Program.Pipe.OnMessage += msg =>
        {
            if (msg.Type == "SUPPORT_TICKETS_SYNC")
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OnSupportTicketsSync(msg));
                return;
            }
            // v0.54.0 — round-trip response from PORTAL_TOKEN_RESULT.
            // Only react if we have a pending portal redirect path (set
            // by Card_PointerPressed). PORTAL_TOKEN_RESULT for any other
            // reason is ignored here.
            if (msg.Type == "PORTAL_TOKEN_RESULT" && _pendingPortalRedirect != null)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPortalTokenResult(msg));
                return;
            }
        };

        // v0.54.0 — render the cached snapshot as soon as the view is loaded,
        // before the next SUPPORT_TICKETS_SYNC arrives.
        Loaded += (_, _) =>
        {
            var cachedSnapshot = CredentialStore.LoadSupportTicketsSnapshot();
            // Only a non-empty cached snapshot is rendered. With no cache or zero tickets, the tab
            // keeps its initial state of status banner shown and cards hidden.
            if (cachedSnapshot is { Tickets.Count: > 0 })
            {
                _lastSnapshot = cachedSnapshot.Tickets;
                _lastTotalActive = cachedSnapshot.TotalActive;
                RenderSnapshot(_lastSnapshot);
            }
        };
    }

    public void ApplyBranding(string? mspName, string? phone, string? email, string? hours)
    {
        // A blank provider name falls back to the localized generic name, which is used for both
        // the header and the status title.
        var displayName = string.IsNullOrWhiteSpace(mspName) ? T.Get("support.your_provider") : mspName!;
        MspNameText.Text = displayName;
        ServiceStatusTitle.Text = T.Get("support.online_short", ("name", displayName));
        _mspPhone = phone ?? "";
        _mspEmail = email ?? "";
        CallPhoneText.Text = string.IsNullOrWhiteSpace(phone) ? "—" : phone;
        BtnEmail.Content = string.IsNullOrWhiteSpace(email) ? "—" : email;
        // The call and e-mail buttons are enabled only when their value is non-blank, and the
        // click handlers check for blank again.
        BtnCall.IsEnabled = !string.IsNullOrWhiteSpace(phone);
        BtnEmail.IsEnabled = !string.IsNullOrWhiteSpace(email);
        // A blank hours value keeps the default hours text. Otherwise the value is prefixed with
        // the " · " separator.
        ServiceStatusHoursRun.Text = string.IsNullOrWhiteSpace(hours)
            ? " · Mon-Fri 09—18"
            : $" · {hours}";
    }

    public void SetEnrollmentEnabled(bool isEnrolled)
    {
        BtnSupport.IsEnabled = isEnrolled;
    }

    private void BtnCall_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_mspPhone)) return;
        // Strip spaces / dashes / parentheses that confuse some tel: handlers; keep the digits.
        string sanitized = _mspPhone.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
        try
        {
            // A failed launch is only logged, because the number stays visible on the button text.
            Process.Start(new ProcessStartInfo($"tel:{sanitized}") { UseShellExecute = true });
            _log.Agent($"[Support] User initiated call to {_mspPhone}");
        }
        catch (Exception ex)
        {
            // No tel: handler installed — the number stays visible on the button.
            _log.Agent($"[Support] Failed to launch tel: handler — {ex.Message}");
        }
    }

    private void BtnEmail_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_mspEmail)) return;
        try
        {
            Process.Start(new ProcessStartInfo($"mailto:{_mspEmail}?subject=Help%20request%20from%20agent")
            {
                UseShellExecute = true
            });
            _log.Agent($"[Support] User initiated email to {_mspEmail}");
        }
        catch (Exception ex)
        {
            _log.Agent($"[Support] Failed to launch mailto handler — {ex.Message}");
        }
    }

    // v0.53.24 / v0.54.0 — multi-ticket card stack.
    // Server ships active tickets via SUPPORT_TICKETS_SYNC; each one is
    // rendered as a card.
    private void OnSupportTicketsSync(IpcMessage msg)
    {
        try
        {
            var payload = msg.GetPayload<SupportTicketsSnapshotPayload>();
            _lastSnapshot = payload?.Tickets ?? new();
            // When the payload omits a total, the rendered list's own length stands in, so the "+N
            // more" hint stays hidden.
            _lastTotalActive = payload?.TotalActive ?? _lastSnapshot.Count;

            // v0.59.17 — prune dismissed set of IDs the server no longer
            // reports, so the persisted set doesn't grow forever.
            var activeIds = _lastSnapshot.Select(t => t.TicketId).ToHashSet();
            // Dismissed IDs survive only while the server still reports the ticket. Once a ticket
            // leaves the sync, its ID is dropped, so the persisted set stays bounded by the active
            // list.
            _dismissedTicketIds.RemoveWhere(id => !activeIds.Contains(id));
            // Saving before rendering means the pruned set is on disk even if rendering throws.
            SaveDismissedSet();

            RenderSnapshot(_lastSnapshot);
        }
        catch (Exception ex)
        {
            _log.Error($"OnSupportTicketsSync failed: {ex.Message}");
        }
    }

    private void RenderSnapshot(System.Collections.Generic.List<SupportTicketEntry> tickets)
    {
        // Dismissed tickets are filtered first, then closed ones, then each remaining ticket is
        // mapped to a card view model. This filtered count drives visibility and the overflow
        // hint.
        var rendered = tickets
            .Where(t => !_dismissedTicketIds.Contains(t.TicketId))
            .Where(t => t.Status != "closed")    // v0.59.15 — defence-in-depth, server already filters
            .Select(TicketCardVm.FromSnapshot)
            .ToList();

        // v0.58.1 — show at most 3 cards.
        TicketCardsList.ItemsSource = rendered.Take(3).ToList();
        TicketCardsList.IsVisible = rendered.Count > 0;

        // v0.54.0 — hide the status banner when there are ticket cards to show.
        if (ServiceStatusBanner != null)
            ServiceStatusBanner.IsVisible = rendered.Count == 0;

        // v0.58.1 — "+N more" hint when the server reports more active tickets
        // than we're rendering.
        var overflow = Math.Max(0, _lastTotalActive - Math.Min(rendered.Count, 3));
        if (overflow > 0)
        {
            // A count of 1 uses the singular key and anything larger uses the plural key; the
            // count is passed in as the "count" placeholder.
            var key = overflow == 1 ? "support.tickets_overflow_one" : "support.tickets_overflow_many";
            OverflowLabel.Text = T.Get(key, ("count", overflow.ToString()));
            OverflowLabel.IsVisible = true;
        }
        else
        {
            OverflowLabel.IsVisible = false;
        }
    }

    private async void BtnSupport_Click(object? sender, RoutedEventArgs e)
    {
        // v0.37.2 - per-handler try/catch so a failure here can't bubble into
        // Avalonia's dispatcher (which can tear down the whole UI tree).
        try { await BtnSupport_ClickCore(); } catch (Exception ex) { _log.Error($"BtnSupport_Click: {ex.Message}"); }
    }

    private async System.Threading.Tasks.Task BtnSupport_ClickCore()
    {
        string desc = TxtProblemDescription.Text?.Trim() ?? "";
        // An empty or whitespace-only description opens no dialog. Instead the watermark changes
        // to the "required" prompt and the box takes focus.
        if (string.IsNullOrEmpty(desc))
        {
            TxtProblemDescription.Focus();
            TxtProblemDescription.Watermark = T.Get("support.problem_required");
            return;
        }

        // This returns null when the resource key is absent, which leaves that property at its
        // default.
        static IBrush? Res(string key) => (IBrush?)Application.Current?.FindResource(key);

        var dialog = new Window
        {
            Title = T.Get("support.dialog_title"),
            Width = 360,
            Height = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Res("BgPrimary"),
            Icon = TrayIconManager.LoadEmbeddedIcon(),
        };
        // The result becomes true only from the Send button. Closing the window or pressing Cancel
        // leaves it false and nothing is sent.
        bool result = false;

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = T.Get("support.dialog_desc"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Res("TextPrimary"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"\"{desc}\"",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            Foreground = Res("AccentBrush"),
        });

        panel.Children.Add(new TextBlock
        {
            Text = T.Get("support.dialog_impact_label"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Res("TextPrimary"),
        });
        var impactBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 11,
            Background = Res("BgTertiary"),
            Foreground = Res("TextPrimary"),
        };
        impactBox.Items.Add(new ComboBoxItem { Content = T.Get("support.dialog_impact_low"), Tag = "low" });
        impactBox.Items.Add(new ComboBoxItem { Content = T.Get("support.dialog_impact_medium"), Tag = "medium" });
        impactBox.Items.Add(new ComboBoxItem { Content = T.Get("support.dialog_impact_high"), Tag = "high" });
        // Both combo boxes start on "low".
        impactBox.SelectedIndex = 0;
        panel.Children.Add(impactBox);

        panel.Children.Add(new TextBlock
        {
            Text = T.Get("support.dialog_urgency_label"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Res("TextPrimary"),
        });
        var urgencyBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 11,
            Background = Res("BgTertiary"),
            Foreground = Res("TextPrimary"),
        };
        urgencyBox.Items.Add(new ComboBoxItem { Content = T.Get("support.dialog_urgency_low"), Tag = "low" });
        urgencyBox.Items.Add(new ComboBoxItem { Content = T.Get("support.dialog_urgency_medium"), Tag = "medium" });
        urgencyBox.Items.Add(new ComboBoxItem { Content = T.Get("support.dialog_urgency_high"), Tag = "high" });
        urgencyBox.SelectedIndex = 0;
        panel.Children.Add(urgencyBox);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var cancelButton = new Button
        {
            Content = T.Get("common.cancel"),
            Width = 72,
            Height = 28,
            FontSize = 11,
            Background = Res("BgSecondary"),
            Foreground = Res("TextSecondary"),
        };
        var sendButton = new Button
        {
            Content = T.Get("common.send"),
            Width = 72,
            Height = 28,
            FontSize = 11,
            Background = Res("AccentBrush"),
            Foreground = Brushes.Black,
            FontWeight = FontWeight.SemiBold,
        };
        cancelButton.Click += (_, _) => dialog.Close();
        sendButton.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(sendButton);
        panel.Children.Add(buttonRow);
        dialog.Content = panel;

        if (TopLevel.GetTopLevel(this) is Window owner)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();

        if (!result) return;

        // If no item or tag is selected, "medium" is sent instead.
        string impact = (impactBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "medium";
        string urgency = (urgencyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "medium";

        _log.Agent($"Remote support requested: {desc} (impact={impact}, urgency={urgency})");
        // The request carries the trimmed description together with the tag values "low", "medium"
        // or "high".
        Program.Pipe.Send(IpcMessage.Create("REQUEST_SUPPORT", new { description = desc, impact, urgency }));

        // Clear after sending and restore the default placeholder.
        TxtProblemDescription.Text = "";
        TxtProblemDescription.Watermark = T.Get("support.what_happening");
    }

    // v0.54.0 — track which ticket a Card_PointerPressed click should
    // open in the portal. Set just before sending REQUEST_PORTAL_TOKEN;
    // consumed in OnPortalTokenResult below.
    private string? _pendingPortalRedirect;

    private void Card_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is not Border b) return;
        string? ticketId = b.Tag as string;
        if (string.IsNullOrEmpty(ticketId)) return;

        // Tickets that are unknown or still in status "new" are skipped
        // without a portal round-trip.
        var ticket = _lastSnapshot?.FirstOrDefault(t => t.TicketId == ticketId);
        // A ticket that is not in the last snapshot, or whose status is still "new", never
        // triggers a portal-token request.
        if (ticket == null || ticket.Status == "new")
        {
            _log.Agent($"[Support] Card click skipped (status={ticket?.Status ?? "unknown"}): ticket {ticketId}");
            return;
        }

        // Only one redirect is pending at a time. A second card click before the token arrives
        // replaces the first ticket's path.
        _pendingPortalRedirect = $"/portal/tickets/{ticketId}";
        _log.Agent($"[Support] Card click → portal-token for ticket {ticketId}");
        Program.Pipe.Send(IpcMessage.Create("REQUEST_PORTAL_TOKEN", new { }));
    }

    // v0.54.0 — per-card X-dismiss button. Marking the event handled keeps
    // the click from bubbling to the card's PointerPressed handler.
    private void DismissCard_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Button btn) return;
        var ticketId = btn.Tag as string;
        if (string.IsNullOrEmpty(ticketId)) return;

        // Marking the event handled stops the ✕ click from also reaching the card Border's
        // PointerPressed handler, which would otherwise request a portal token.
        e.Handled = true;
        _log.Agent($"[Support] Card X-dismissed: ticket {ticketId}");

        // v0.59.17 — persist per-ticket dismiss so the card stays gone
        // across tab switches, tray hide/show and restarts.
        _dismissedTicketIds.Add(ticketId);
        SaveDismissedSet();

        // Re-render from cached snapshot; the next SUPPORT_TICKETS_SYNC push
        // will reconcile.
        if (_lastSnapshot != null) RenderSnapshot(_lastSnapshot);
    }

    private void OnPortalTokenResult(IpcMessage msg)
    {
        // The pending path is cleared before any other work, so only the first PORTAL_TOKEN_RESULT
        // after a click opens a browser. Later results find it null and return.
        string? path = _pendingPortalRedirect;
        _pendingPortalRedirect = null;
        if (path == null) return;

        try
        {
            var payload = msg.GetPayload<PortalTokenResultPayload>();
            if (payload == null) return;

            // The portal lives at the server root, so "/api/v2" is stripped from the control-plane
            // URL along with any trailing slash. For example, a URL ending in "/api/v2/" becomes
            // the bare host.
            string serverCore = (Program.LastStatus?.ServerUrl ?? CredentialStore.GetControlPlaneUrl())
                .Replace("/api/v2", "").TrimEnd('/');

            // An empty token still opens the portal's base page, without the ticket deep-link.
            if (string.IsNullOrEmpty(payload.Token))
            {
                _log.Agent($"[Support] portal-token failed ({payload.Error ?? "UNKNOWN"}) — opening base portal");
                Process.Start(new ProcessStartInfo($"{serverCore}/portal") { UseShellExecute = true });
                return;
            }

            string url = $"{serverCore}/portal-login?portal_token={Uri.EscapeDataString(payload.Token)}";
            // Only paths under /portal/ are forwarded as "next". The path is escaped because it
            // travels inside a query string.
            if (path.StartsWith("/portal/")) url += $"&next={Uri.EscapeDataString(path)}";

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { _log.Error($"OnPortalTokenResult: {ex.Message}"); }
    }

    // v0.59.17 — dismissed-tickets set persistence, stored in the support
    // tickets snapshot kept by CredentialStore.

    private HashSet<string> LoadDismissedSet()
    {
        try
        {
            var ids = CredentialStore.LoadSupportTicketsSnapshot()?.DismissedTicketIds;
            // A missing snapshot or a missing list yields an empty set. Duplicate IDs in the
            // stored list collapse into one entry.
            return new HashSet<string>(ids ?? new System.Collections.Generic.List<string>());
        }
        catch { return new HashSet<string>(); }
    }

    private void SaveDismissedSet()
    {
        try
        {
            // The existing snapshot is loaded and only its dismissed list is replaced, so the
            // cached tickets and total written by other code are kept.
            var state = CredentialStore.LoadSupportTicketsSnapshot() ?? new SupportTicketsSnapshot();
            state.DismissedTicketIds = _dismissedTicketIds.ToList();
            CredentialStore.SaveSupportTicketsSnapshot(state);
        }
        catch (Exception ex) { _log.Error($"SaveDismissedSet failed: {ex.Message}"); }
    }
}
