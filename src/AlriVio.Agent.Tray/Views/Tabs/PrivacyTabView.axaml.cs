/*
 * Shows the remote-access privacy state that the agent reports over `Program.Pipe`, and lets the
 * user pin a local override on top of the MSP policy. The constructor subscribes to pipe messages
 * and hands each payload to the UI thread with `Dispatcher.UIThread.Post`. From there
 * `UpdatePolicy`, `ApplyActiveSession` or `ApplyConsentHistoryReply` redraw their part of the tab.
 * Requests such as `GET_CURRENT_POLICY` and `GET_CONSENT_HISTORY` are fire-and-forget, and their
 * answers arrive later through that same handler. The "Always Ask" toggle only has meaning
 * relative to the text in `DesktopAccessVal`, so the hint and the override mode sent on Apply
 * depend on the last policy `UpdatePolicy` displayed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class PrivacyTabView : UserControl
{
    private readonly Logger _log = Logger.Instance;

    /// <summary>
    /// Bound as `ConsentHistoryList.ItemsSource` in the constructor and refilled on each history
    /// reply, so it holds at most three rows.
    /// </summary>
    private readonly ObservableCollection<ConsentHistoryItem> _history = new();

    // Active session card state. Tracks elapsed-time ticker so the
    // duration display ticks live while a remote session is running.
    private DispatcherTimer? _activeSessionTicker;
    /// <summary>
    /// Set from each `ACTIVE_SESSION` payload and read by every ticker tick to compute elapsed
    /// time.
    /// </summary>
    private DateTime _activeSessionStartUtc;

    public PrivacyTabView()
    {
        InitializeComponent();
        T.Apply(this);

        // Sets the duration label from the slider's initial value, since no `ValueChanged` event
        // has fired yet.
        UpdateExpiresLabel();

        ConsentHistoryList.ItemsSource = _history;

        // Cases that touch controls post to the UI thread, while the two "cleared" cases only send
        // a new policy request. Payloads that deserialize to null are dropped without any UI
        // change.
        Program.Pipe.OnMessage += msg =>
        {
            switch (msg.Type)
            {
                case "POLICY_STATUS":
                    var p = msg.GetPayload<PolicyStatusPayload>();
                    if (p != null) Dispatcher.UIThread.Post(() => UpdatePolicy(p));
                    break;

                case "POLICY_OVERRIDE_CLEARED":
                    // Agent confirmed the local override is gone — re-pull policy
                    // so the UI flips back to the MSP-managed state.
                    Program.Pipe.Send(IpcMessage.Create("GET_CURRENT_POLICY"));
                    break;

                case "CONSENT_PREFS_CLEARED":
                    // Same shape — refresh policy so the banner disappears.
                    Program.Pipe.Send(IpcMessage.Create("GET_CURRENT_POLICY"));
                    break;

                // Live active-session card
                case "ACTIVE_SESSION":
                    var s = msg.GetPayload<ActiveSessionPayload>();
                    if (s != null) Dispatcher.UIThread.Post(() => ApplyActiveSession(s));
                    break;

                // Recent remote sessions history
                case "CONSENT_HISTORY_REPLY":
                    var replyPayload = msg.GetPayload<ConsentHistoryReplyPayload>();
                    if (replyPayload != null)
                        Dispatcher.UIThread.Post(() => ApplyConsentHistoryReply(replyPayload));
                    break;
            }
        };

        // Keeps the hint in step when the user flips the toggle, and also when `UpdatePolicy`
        // changes `IsChecked` in code.
        AlwaysAskToggle.IsCheckedChanged += (_, _) => UpdateToggleHint();

        // Runs each time `Loaded` fires. The await finishes at once because
        // `LoadConsentHistoryAsync` returns a completed task, and the actual rows arrive later via
        // `CONSENT_HISTORY_REPLY`.
        Loaded += async (_, _) =>
        {
            Program.Pipe.Send(IpcMessage.Create("GET_CURRENT_POLICY"));
            await LoadConsentHistoryAsync();
        };
    }

    // ── Active session card ────────────────────────────────────

    private void ApplyActiveSession(ActiveSessionPayload p)
    {
        // Stops and drops the ticker, so the next live session builds a fresh one. The history
        // reload makes the finished session show up in the list.
        if (p.Ended)
        {
            _activeSessionTicker?.Stop();
            _activeSessionTicker = null;
            ActiveSessionCard.IsVisible = false;
            // Session ended — refresh history so it appears in Recent sessions
            _ = LoadConsentHistoryAsync();
            return;
        }

        ActiveSessionOperatorText.Text = string.IsNullOrWhiteSpace(p.OperatorName)
            ? "A technician"
            : p.OperatorName;
        // Known session type codes get display names, and any other code is shown as received.
        ActiveSessionTypeText.Text = p.SessionType switch
        {
            "MSPREMOTEX" or "WEBRTC" => "Remote desktop",
            "RDP"                    => "RDP",
            "TOOLS"                  => "Terminal / Tools",
            _                        => p.SessionType,
        };
        ActiveSessionRecBadge.IsVisible = p.RecordingEnabled;

        // `RoundtripKind` keeps the kind given in the string, so "2024-01-01T10:00:00Z" parses as
        // UTC. A null or unparseable value falls back to now, so the card starts at "00m 00s".
        if (!DateTime.TryParse(p.StartedAt, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out _activeSessionStartUtc))
        {
            _activeSessionStartUtc = DateTime.UtcNow;
        }
        UpdateDurationText();

        // Only one ticker exists at a time. Repeated payloads for a running session just move the
        // start time and keep the same timer.
        if (_activeSessionTicker == null)
        {
            _activeSessionTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _activeSessionTicker.Tick += (_, _) => UpdateDurationText();
            _activeSessionTicker.Start();
        }

        ActiveSessionCard.IsVisible = true;
    }

    private void UpdateDurationText()
    {
        var elapsed = DateTime.UtcNow - _activeSessionStartUtc;
        // A start time later than the local clock would give a negative span, so it is clamped to
        // zero.
        if (elapsed.TotalSeconds < 0) elapsed = TimeSpan.Zero;
        // For example, 3725 s gives `TotalHours` 1.03, shown as "1h 02m 05s"; 65 s stays under an
        // hour and is shown as "01m 05s".
        ActiveSessionDurationText.Text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes:D2}m {elapsed.Seconds:D2}s"
            : $"{elapsed.Minutes:D2}m {elapsed.Seconds:D2}s";
    }

    // ── Policy display ─────────────────────────────────────────

    private void UpdatePolicy(PolicyStatusPayload status)
    {
        // Access grid
        var desktopAccess = status.ServerPolicy?.DesktopAccess ?? "ASK";
        // A missing server policy is shown as ASK for both desktop and terminal access.
        var terminalAccess = status.ServerPolicy?.TerminalAccess ?? "ASK";
        DesktopAccessVal.Text = desktopAccess;
        DesktopAccessVal.Foreground = ModeColor(desktopAccess);
        TerminalAccessVal.Text = terminalAccess;
        TerminalAccessVal.Foreground = ModeColor(terminalAccess);

        // Schedule — only shown if server policy has a schedule object
        ScheduleInfoText.IsVisible = status.ServerPolicy?.ScheduleConfig.HasValue == true;

        // Emergency override banner
        var emergency = status.ServerPolicy?.EmergencyOverride;

        // The banner counts as active only when `Active` is true and `ExpiresAt` is absent,
        // unparseable, or not yet past. An `ExpiresAt` ten minutes in the past hides it even
        // though `Active` is true.
        bool emergencyActive = emergency?.Active == true;
        if (emergencyActive && !string.IsNullOrEmpty(emergency!.ExpiresAt)
            && DateTime.TryParse(emergency.ExpiresAt, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var expiry)
            && expiry < DateTime.UtcNow)
            emergencyActive = false;

        EmergencyBanner.IsVisible = emergencyActive;
        if (emergencyActive)
        {
            if (!string.IsNullOrEmpty(emergency!.Reason))
            {
                EmergencyReasonText.Text = emergency.Reason;
                EmergencyReasonText.IsVisible = true;
            }
            if (!string.IsNullOrEmpty(emergency.ExpiresAt))
            {
                EmergencyExpiryText.Text = $"Expires: {emergency.ExpiresAt}";
                EmergencyExpiryText.IsVisible = true;
            }
        }

        // Local override state — drives the active-override banner and pre-fills
        // the toggle so the user sees what they currently picked.
        var localOverride = status.LocalOverride;
        // In the detail line, `Reason` wins over `ExpiresAt`, so at most one of them is shown.
        if (localOverride?.OverrideActive == true)
        {
            ActiveOverrideBanner.IsVisible = true;
            ActiveOverrideLabel.Text = localOverride.Mode switch
            {
                "BLOCK_ALL" => "Block All override is active",
                "ASK_ALL"   => "Always Ask override is active",
                "ALLOW_ALL" => "Always Allow override is active (relaxed)",
                _           => $"Override active: {localOverride.Mode}",
            };
            if (!string.IsNullOrEmpty(localOverride.Reason))
            {
                ActiveOverrideDetail.Text = $"Reason: {localOverride.Reason}";
                ActiveOverrideDetail.IsVisible = true;
            }
            else if (!string.IsNullOrEmpty(localOverride.ExpiresAt))
            {
                ActiveOverrideDetail.Text = $"Expires: {localOverride.ExpiresAt}";
                ActiveOverrideDetail.IsVisible = true;
            }
            else
            {
                ActiveOverrideDetail.IsVisible = false;
            }
        }
        else
        {
            ActiveOverrideBanner.IsVisible = false;
        }

        // Pre-fill the toggle to mirror the active local override.
        var mspMode = status.ServerPolicy?.DesktopAccess ?? "ASK";
        // This reads the same value that was written to `DesktopAccessVal` above, which
        // `ComputeOverrideMode` later reads back.
        bool overrideOn = localOverride?.OverrideActive == true;
        string? overrideMode = localOverride?.Mode;

        // The toggle is checked when MSP is ASK with no override, or when an `ASK_ALL` override is
        // on under ASK or ALLOW. Every other pairing leaves it unchecked: ASK plus a `BLOCK_ALL`
        // override, DENY, or unknown modes.
        bool wantAlwaysAsk =
            (mspMode == "ASK"   && overrideOn && overrideMode == "ALLOW_ALL") ? false :
            (mspMode == "ASK"   && overrideOn && overrideMode == "ASK_ALL")   ? true  :
            (mspMode == "ALLOW" && overrideOn && overrideMode == "ASK_ALL")   ? true  :
            (mspMode == "ALLOW" && overrideOn && overrideMode == "ALLOW_ALL") ? false :
            (mspMode == "ASK"   && !overrideOn) ? true   :
            false;

        // Changing `IsChecked` can raise `IsCheckedChanged` and update the hint.
        // `RefreshTogglePolicy` then redraws the hint again after setting the enabled state.
        AlwaysAskToggle.IsChecked = wantAlwaysAsk;
        RefreshTogglePolicy(mspMode);

        // Consent preferences banner
        if (status.ConsentPreferences is { } prefs &&
            (prefs.RememberedSessionTypes.Count > 0 || prefs.AllowedOperatorCount > 0))
        {
            // With 2 remembered types and 1 operator, the banner text is "2 session type(s)
            // remembered · 1 operator(s) auto-allowed".
            var bits = new List<string>();
            if (prefs.RememberedSessionTypes.Count > 0)
                bits.Add($"{prefs.RememberedSessionTypes.Count} session type(s) remembered");
            if (prefs.AllowedOperatorCount > 0)
                bits.Add($"{prefs.AllowedOperatorCount} operator(s) auto-allowed");
            ConsentPrefsText.Text = string.Join(" · ", bits);
            ConsentPrefsBanner.IsVisible = true;
        }
        else
        {
            ConsentPrefsBanner.IsVisible = false;
        }
    }

    private void RefreshTogglePolicy(string mspMode)
    {
        // Block-all means the toggle is meaningless — disable it so users can't
        // imagine they're relaxing something the MSP has locked down.
        AlwaysAskToggle.IsEnabled = mspMode != "DENY";
        // Refreshes the hint after the enabled state may have changed.
        UpdateToggleHint();
    }

    private void UpdateToggleHint()
    {
        // Uses the displayed access text, not a stored policy, so the result follows the last
        // `UpdatePolicy`; null text counts as ASK.
        var mspMode = DesktopAccessVal.Text ?? "ASK";
        bool on = AlwaysAskToggle.IsChecked == true;

        // DENY and any other mode match no arm, so the hint is cleared to an empty string.
        var msg = mspMode switch
        {
            "ASK"   when !on => "privacy.hint_msp_ask_toggle_off",
            "ASK"   when  on => "privacy.hint_msp_ask_toggle_on",
            "ALLOW" when  on => "privacy.hint_msp_allow_toggle_on",
            "ALLOW" when !on => "privacy.hint_msp_allow_toggle_off",
            _                => null,
        };

        ToggleHintText.Text = msg != null ? T.Get(msg) : string.Empty;
    }

    // ── Apply / clear override ─────────────────────────────────

    private void BtnApplyOverride_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Both values come from the current UI state: the toggle, the displayed MSP mode and the
        // slider.
        var mode = ComputeOverrideMode();
        var expiresAt = ComputeExpiry();

        // A null mode covers MSP=ALLOW with the toggle off and every MSP mode other than ASK or
        // ALLOW. Any chosen expiry is ignored because a clear is sent instead.
        if (mode is null)
        {
            // toggle matches the MSP default → user wants no override
            _log.Agent("[PrivacyTab] Apply clicked — clearing override (MSP default behavior)");
            Program.Pipe.Send(IpcMessage.Create("CLEAR_POLICY_OVERRIDE"));
            return;
        }

        _log.Agent($"[PrivacyTab] Applying override mode={mode} expires={expiresAt ?? "never"}");
        // This tab always sends a null `Reason`, and a null `ExpiresAt` means the override never
        // expires.
        Program.Pipe.Send(IpcMessage.Create("SET_POLICY_OVERRIDE",
            new SetPolicyOverridePayload { Mode = mode, Reason = null, ExpiresAt = expiresAt }));
    }

    /// <summary>
    /// Translate "Always Ask" toggle (relative to MSP policy) into the absolute
    /// policy mode the agent expects:
    ///   MSP=ASK   + toggle ON  → ASK_ALL    (forces consent — explicit paranoid pin)
    ///   MSP=ASK   + toggle OFF → ALLOW_ALL  (relax MSP's ask, auto-allow)
    ///   MSP=ALLOW + toggle ON  → ASK_ALL    (re-enable consent over MSP's auto-allow)
    ///   MSP=ALLOW + toggle OFF → null       (free-zone — no override needed)
    /// Returns null when the user wants no override at all.
    /// </summary>
    private string? ComputeOverrideMode()
    {
        // An MSP mode such as DENY also falls through to null, so Apply then asks the agent to
        // clear the override.
        var mspMode = DesktopAccessVal.Text ?? "ASK";
        var on = AlwaysAskToggle.IsChecked == true;

        return mspMode switch
        {
            "ASK"   when !on => "ALLOW_ALL",
            "ASK"   when  on => "ASK_ALL",
            "ALLOW" when  on => "ASK_ALL",
            _                => null,
        };
    }

    private void BtnClearOverride_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _log.Agent("[PrivacyTab] Clearing local override");
        Program.Pipe.Send(IpcMessage.Create("CLEAR_POLICY_OVERRIDE"));
    }

    private void BtnClearConsentPrefs_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _log.Agent("[PrivacyTab] Clearing consent preferences");
        // Clears the preferences in-process rather than over the pipe, and any exception is
        // swallowed. The banner is hidden regardless of whether clearing succeeded.
        try { ConsentPreferences.Clear(); } catch { }
        ConsentPrefsBanner.IsVisible = false;
    }

    private async void BtnRefreshHistory_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await LoadConsentHistoryAsync();
    }

    // ── View more sessions (portal) ────────────────────────────

    private void BtnViewMoreSessions_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Prefers the id from the last agent status, then falls back to stored credentials. With
        // neither, no page is opened.
        var agentId = Program.LastStatus?.AgentId;
        if (string.IsNullOrEmpty(agentId))
            agentId = CredentialStore.Load()?.AgentId;
        if (string.IsNullOrEmpty(agentId)) return;

        var url = $"https://portal.example/devices/{agentId}#remote-sessions";
        try
        {
            // `UseShellExecute` lets the OS open the URL with its default handler. A failure is
            // only logged.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _log.Error($"[PrivacyTab] Failed to open portal URL: {ex.Message}");
        }
    }

    // ── History loader ─────────────────────────────────────────

    private Task LoadConsentHistoryAsync()
    {
        // Hides any previous error before asking again. The request asks for 10 items, although
        // `ApplyConsentHistoryReply` shows only the first three.
        HistoryErrorText.IsVisible = false;
        Program.Pipe.Send(IpcMessage.Create("GET_CONSENT_HISTORY",
            new GetConsentHistoryPayload { Limit = 10 }));
        return Task.CompletedTask;
    }

    private void ApplyConsentHistoryReply(ConsentHistoryReplyPayload payload)
    {
        // Clearing first ensures that an error or empty reply leaves no stale rows behind.
        _history.Clear();

        if (!string.IsNullOrEmpty(payload.Error))
        {
            // `NO_IDENTITY` gets a readable message, and any other code is shown raw in
            // parentheses.
            HistoryErrorText.Text = payload.Error == "NO_IDENTITY"
                ? "Could not load history (agent not enrolled)"
                : $"Could not load history ({payload.Error})";
            HistoryErrorText.IsVisible = true;
            // With the error visible, the empty-state text stays hidden, and the list hides
            // because `_history` is empty.
            ShowEmptyOrError(empty: false);
            return;
        }

        if (payload.Items != null)
        {
            // Only the first three items are shown, whatever count the agent returns.
            foreach (var item in payload.Items.Take(3))
                _history.Add(ConsentHistoryItem.FromIpcItem(item, this));
        }

        HistoryErrorText.IsVisible = false;
        ShowEmptyOrError(empty: _history.Count == 0);
    }

    private void ShowEmptyOrError(bool empty)
    {
        // The error message and the empty-state text are never shown together.
        EmptyHistoryText.IsVisible = empty && !HistoryErrorText.IsVisible;
        ConsentHistoryList.IsVisible = _history.Count > 0;
    }

    // override duration helper
    private string? ComputeExpiry()
    {
        // The slider is rounded to the nearest stop, so 2.6 becomes 3, which means now + 24 h in
        // round-trip "O" format. Index 4, or any out-of-range value, means no expiry.
        var idx = (int)Math.Round(ExpiresSlider.Value);
        return idx switch
        {
            0 => DateTime.UtcNow.AddHours(1).ToString("O"),
            1 => DateTime.UtcNow.AddHours(4).ToString("O"),
            2 => DateTime.UtcNow.AddHours(8).ToString("O"),
            3 => DateTime.UtcNow.AddHours(24).ToString("O"),
            4 => null, // indefinite
            _ => null,
        };
    }

    // duration label
    private void ExpiresSlider_ValueChanged(object? sender,
        Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        UpdateExpiresLabel();
    }

    private void UpdateExpiresLabel()
    {
        // Uses the same index-to-duration mapping as `ComputeExpiry`, so the two must change
        // together.
        var idx = (int)Math.Round(ExpiresSlider.Value);
        var key = idx switch
        {
            0 => "privacy.expires_1h",
            1 => "privacy.expires_4h",
            2 => "privacy.expires_8h",
            3 => "privacy.expires_24h",
            4 => "privacy.never_short",
            _ => "privacy.never_short",
        };
        ExpiresValueLabel.Text = T.Get(key);
    }

    /// <summary>
    /// Allow modes are green and block, deny or emergency are red. Anything else, including ASK,
    /// gets the warning brush, looked up by resource key from this control.
    /// </summary>
    private IBrush ModeColor(string mode) => mode switch
    {
        "ALLOW" or "ALWAYS_ALLOW" => (IBrush)this.FindResource("SuccessBrush")!,
        "BLOCK_ALL" or "DENY"     => (IBrush)this.FindResource("ErrorBrush")!,
        "EMERGENCY"               => (IBrush)this.FindResource("ErrorBrush")!,
        _                         => (IBrush)this.FindResource("WarningBrush")!,
    };
}
