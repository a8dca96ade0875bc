/*
 * Asks the local user to accept or refuse a remote support session, filling its labels from
 * properties set before the window opens. A one-second timer counts down from 60 and refuses when
 * it reaches zero. Allow, Deny, the timer and closing the window all lead to a single result
 * reported once through OnDecision. On acceptance, ticked checkboxes store the session type or
 * operator through ConsentPreferences.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using System;

namespace AlriVio.Agent.Tray.Views;

public partial class ConsentWindow : Window
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Seconds left before auto-deny, decremented once per tick, so the first tick shows 59.
    /// </summary>
    private int _countdown = 60;
    /// <summary>
    /// Set by the first decision so that later clicks, ticks or the close handler report no second
    /// result.
    /// </summary>
    private bool _decided;

    public string SessionId { get; set; }
    public string TechnicianName { get; set; }
    public string SessionType { get; set; }
    public string OperatorId { get; set; }
    public bool RecordingEnabled { get; set; } = false;
    /// <summary>
    /// Receives true for allow and false for deny.
    /// </summary>
    public Action<bool>? OnDecision { get; set; }

    public ConsentWindow()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += Timer_Tick;
    }

    /// <summary>
    /// Properties must be set before the window opens, because labels and checkbox visibility are
    /// read only here.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        MessageText.Text = $"{TechnicianName ?? "IT Support"} is requesting access to your screen.";

        if (!string.IsNullOrEmpty(SessionType))
        {
            // Unknown types fall through and are shown as given.
            var label = SessionType switch
            {
                "DESKTOP" => "Desktop (screen view + control)",
                "TERMINAL" => "Terminal (command-line access)",
                "VIEW_ONLY" => "View only (no control)",
                _ => SessionType
            };
            SessionTypeText.Text = $"Access type: {label}";
            SessionTypeText.IsVisible = true;
        }

        if (RecordingEnabled)
        {
            RecordingPanel.IsVisible = true;
        }

        // Show "remember" checkboxes only when applicable
        if (!string.IsNullOrEmpty(SessionType))
        {
            RememberSessionTypeCheck.IsVisible = true;
        }
        if (!string.IsNullOrEmpty(OperatorId))
        {
            AlwaysAllowOperatorCheck.IsVisible = true;
        }

        CountdownText.Text = $"Auto-deny in {_countdown}s";
        Console.Beep();
        _timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _countdown--;
        CountdownText.Text = $"Auto-deny in {_countdown}s";
        // Reached after 60 ticks, about a minute after opening.
        if (_countdown <= 0)
        {
            _timer.Stop();
            Decide(false);
        }
    }

    private void Allow_Click(object? sender, RoutedEventArgs e) => Decide(true);
    private void Deny_Click(object? sender, RoutedEventArgs e) => Decide(false);

    private void Decide(bool allowed)
    {
        if (_decided) return;
        _decided = true;
        _timer.Stop();

        if (allowed)
        {
            // Failures while saving preferences are swallowed, so an allow still reaches
            // OnDecision.
            try
            {
                if (RememberSessionTypeCheck.IsChecked == true && !string.IsNullOrEmpty(SessionType))
                    ConsentPreferences.RememberSessionType(SessionType);
                if (AlwaysAllowOperatorCheck.IsChecked == true
                    && !string.IsNullOrEmpty(OperatorId)
                    && !string.IsNullOrEmpty(TechnicianName))
                    ConsentPreferences.RememberOperator(OperatorId, TechnicianName);
            }
            catch { /* best-effort */ }
        }

        // The callback runs before Close, so OnClosed finds _decided true and skips its own
        // denial.
        OnDecision?.Invoke(allowed);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        // Covers the window being closed by something other than the buttons or the timer.
        if (!_decided)
        {
            // User closed without deciding → treat as denial (fail-safe).
            OnDecision?.Invoke(false);
        }
        base.OnClosed(e);
    }
}
