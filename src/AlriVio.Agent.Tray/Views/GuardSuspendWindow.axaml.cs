/*
 * Shows a countdown dialog asking whether a suspended process should be resumed or killed, and
 * reports the answer through OnDecision as the pid plus a resume flag. The caller sets the
 * properties before showing the window. OnOpened copies them into the text controls and starts a
 * one-second timer. The buttons and the timeout all go through Decide, which reports once and
 * closes. Closing without a choice reports a kill.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace AlriVio.Agent.Tray.Views;

public partial class GuardSuspendWindow : Window
{
    private DispatcherTimer? _timer;
    private int _secondsRemaining;
    /// <summary>
    /// Set by Decide before Close, so OnClosed knows the callback has already fired and does not
    /// send a second kill.
    /// </summary>
    private bool _decided; // whether a decision has been made

    public int Pid { get; set; }
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public int Score { get; set; }
    /// <summary>
    /// Read only in OnOpened, so changing it after the window opens has no effect.
    /// </summary>
    public int TimeoutSec { get; set; } = 60;
    public string QueuePosition { get; set; } = "";
    public string Breakdown { get; set; } = "";
    public string AffectedFiles { get; set; } = "";

    /// <summary>
    /// Callback fired on decision: (pid, resume); resume=false means kill.
    /// </summary>
    public Action<int, bool>? OnDecision { get; set; }

    public GuardSuspendWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Populate UI fields
        ProcessNameText.Text = $"{ProcessName} (PID {Pid})";
        ProcessPathText.Text = ProcessPath;
        ScoreText.Text = $"{Score} / 100";
        QueueText.Text = QueuePosition;
        BreakdownText.Text = Breakdown;
        FilesText.Text = AffectedFiles;

        _secondsRemaining = TimeoutSec;
        // D2 pads to two digits, so 60 shows [00:60] and 5 shows [00:05].
        UpdateCountdown();

        // Start countdown dispatcher
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += Timer_Tick;
        _timer.Start();

        // Any exception from the beep is swallowed so the dialog still opens.
        try
        {
            // Alert sound
            System.Console.Beep();
        }
        catch
        {
            /* alert best-effort */
        }

        // Bring window to front and focus it
        Activate();
        Focus();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _secondsRemaining--;
        UpdateCountdown();

        // Using <= also ends a zero or negative TimeoutSec, which kills on the first tick, one
        // second after opening.
        if (_secondsRemaining <= 0)
        {
            Decide(kill: true);
        }
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = $"[00:{_secondsRemaining:D2}]";
        AutoKillText.Text = $"Auto-kill in {_secondsRemaining} seconds if no response.";
    }

    private void Resume_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Decide(kill: false);
    }

    private void Kill_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Decide(kill: true);
    }

    private void Decide(bool kill)
    {
        // A tick and a click can both arrive, and only the first one counts.
        if (_decided)
            return;
        _decided = true;
        _timer?.Stop();

        // The callback takes a resume flag, so kill is negated.
        OnDecision?.Invoke(Pid, !kill);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer?.Stop();
        // Closing any other way, such as from the title bar, is reported as kill (resume false).
        if (!_decided)
        {
            OnDecision?.Invoke(Pid, false);
        }
        base.OnClosed(e);
    }
}
