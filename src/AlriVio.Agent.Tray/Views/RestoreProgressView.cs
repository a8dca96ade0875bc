using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AlriVio.Agent.Tray.ViewModels;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// Progress UI inline pentru job-uri de restaurare: deschisă explicit după dispatch
/// (user a cerut restore, vrei să vezi cât durează + ce recuperează).
///
/// Ascultă pipe-ul pentru mesaje BACKUP_PROGRESS / COMPLETED / FAILED filtrate
/// pe TrackedJobId — alte operațiuni paralele (backup manual, verify) nu polu­tează
/// acest view.
///
/// Auto-close 5 secunde după COMPLETED sau FAILED; butonul Close închide imediat.
/// </summary>
public partial class RestoreProgressView : UserControl
{
    /// <summary>JobId al operațiunii de restore pe care trebuie să o urmărim.
    /// Mesajele cu alt JobId sunt ignorate (protecție multiplexare).</summary>
    public string TrackedJobId { get; set; } = "";

    /// <summary>Callback invocat la click Close sau auto-close. Hosting-ul decide
    /// dacă închide fereastra, drawer-ul, sau un tab nested.</summary>
    public Action? CloseRequested { get; set; }

    /// <summary>Path-ul destinație (afișare user). Trebuie setat ÎNAINTE de a afișa
    /// view-ul pentru a apărea în UI.</summary>
    public string TargetPath
    {
        get => _vm.TargetPath;
        set => _vm.TargetPath = value;
    }

    private readonly ViewModels.RestoreProgressViewModel _vm = new();
    private bool _pipeAttached;
    private Window? _hostWindow;
    private DispatcherTimer? _autoCloseTimer;
    private const int AutoCloseSeconds = 5;
    private DispatcherTimer? _startingTimeoutTimer;

    public RestoreProgressView()
    {
        InitializeComponent();
        DataContext = _vm;
        I18n.T.Apply(this);

        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;

        // Subscribed in the constructor rather than on attach, so messages are caught even before
        // the view is shown; Cleanup must run to drop this subscription.
        Program.Pipe.OnMessage += OnPipeMessage;
        _pipeAttached = true;

        // A.48: watchdog 90s. Engine kept silent after RESTORE_REQUESTED — transports
        // commonly take 30-60s to bucket-scan before any BACKUP_PROGRESS goes out.
        _startingTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
        _startingTimeoutTimer.Tick += OnStartingTimeout;
        _startingTimeoutTimer.Start();
    }

    private void OnStartingTimeout(object? sender, EventArgs e)
    {
        _startingTimeoutTimer?.Stop();
        _startingTimeoutTimer = null;
        // The watchdog only fails the view if no matching message arrived; a completion or failure
        // posted first keeps its own outcome.
        if (_vm.Phase != RestoreProgressPhase.Starting) return;
        // Engine n-a răspuns — pivotăm pe Failed cu timeout-message, expunem auto-close.
        _vm.Phase = RestoreProgressPhase.Failed;
        _vm.OutcomeMessage = I18n.T.Get("restore.progress.starting.timeout");
        StartAutoCloseCountdown();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Null when the top level is not a Window; nothing in this class reads it yet.
        _hostWindow = TopLevel.GetTopLevel(this) as Window;
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        Cleanup();
    }

    /// <summary>
    /// Idempotent — apelat atât de OnDetached cât și explicit de hosting code
    /// (defensiv: hosting-ul poate vrea cleanup forțat înainte de Close()).
    /// </summary>
    public void Cleanup()
    {
        // The flag keeps repeated Cleanup calls from unsubscribing twice.
        if (_pipeAttached)
        {
            Program.Pipe.OnMessage -= OnPipeMessage;
            _pipeAttached = false;
        }
        // Stopping both timers keeps a detached view from later invoking CloseRequested or
        // changing phase.
        _autoCloseTimer?.Stop();
        _autoCloseTimer = null;
        _startingTimeoutTimer?.Stop();
        _startingTimeoutTimer = null;
    }

    private void OnPipeMessage(Common.Ipc.IpcMessage msg)
    {
        switch (msg.Type)
        {
            case "BACKUP_PROGRESS":
                var p = msg.GetPayload<Common.Ipc.BackupProgressPayload>();
                if (p is null || !MatchesTrackedJob(p.JobId)) return;
                // The pipe raises OnMessage off the UI thread; every view-model write is posted to
                // the dispatcher so bindings update on the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    // The first matching progress message ends the Starting phase and stops the
                    // 90s watchdog, so a long transfer is never turned into a timeout failure.
                    if (_vm.Phase == RestoreProgressPhase.Starting)
                    {
                        _vm.Phase = RestoreProgressPhase.InProgress;
                        _startingTimeoutTimer?.Stop();
                        _startingTimeoutTimer = null;
                    }
                    _vm.Percent = p.PercentComplete;
                    _vm.BytesProcessed = p.BytesProcessed;
                    _vm.TotalBytes = p.TotalBytes;
                    _vm.FilesProcessed = p.FilesProcessed;
                    _vm.TotalFiles = p.TotalFiles;
                    _vm.SpeedMbps = p.SpeedMbps;
                    _vm.EtaSeconds = p.EtaSeconds;
                    _vm.CurrentFile = p.CurrentFile ?? "";
                });
                break;

            case "BACKUP_COMPLETED":
                var c = msg.GetPayload<Common.Ipc.BackupCompletedPayload>();
                if (c is null || !MatchesTrackedJob(c.JobId)) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // A completion with Success false is shown the same as BACKUP_FAILED.
                    if (c.Success)
                    {
                        _vm.Phase = RestoreProgressPhase.Completed;
                        _vm.Percent = 100;
                        _vm.BytesProcessed = c.Bytes;
                        // Totals only grow here: if the last progress reported 900 of 1000 bytes
                        // and completion reports 1200, TotalBytes becomes 1200 so the summary
                        // never shows processed above total.
                        if (_vm.TotalBytes < c.Bytes) _vm.TotalBytes = c.Bytes;
                        _vm.FilesProcessed = c.Files;
                        if (_vm.TotalFiles < c.Files) _vm.TotalFiles = c.Files;
                        _vm.OutcomeMessage =
                            I18n.T.Get("restore.progress.completed.body",
                                ("files", c.Files.ToString()),
                                ("duration", FormatDuration(c.DurationSeconds)));
                    }
                    else
                    {
                        _vm.Phase = RestoreProgressPhase.Failed;
                        _vm.OutcomeMessage = I18n.T.Get("restore.progress.failed.body");
                    }
                    StartAutoCloseCountdown();
                });
                break;

            case "BACKUP_FAILED":
                // BACKUP_FAILED carries the same payload type as completion; only JobId is used.
                var f = msg.GetPayload<Common.Ipc.BackupCompletedPayload>();
                if (f is null || !MatchesTrackedJob(f.JobId)) return;
                Dispatcher.UIThread.Post(() =>
                {
                    _vm.Phase = RestoreProgressPhase.Failed;
                    _vm.OutcomeMessage = I18n.T.Get("restore.progress.failed.body");
                    StartAutoCloseCountdown();
                });
                break;
        }
    }

    private bool MatchesTrackedJob(string? jobId)
    {
        // Filtru defensiv: dacă hosting-ul NU a setat TrackedJobId (string vid),
        // acceptă tot — view-ul e folosit întotdeauna la dispatch-ul unui restore,
        // dar protecție comportamentală dacă refactor-ul ulterior vrea să refolosească.
        if (string.IsNullOrEmpty(TrackedJobId)) return true;
        // A null jobId never matches a non-empty TrackedJobId; comparison ignores case.
        return string.Equals(jobId, TrackedJobId, StringComparison.OrdinalIgnoreCase);
    }

    private void StartAutoCloseCountdown()
    {
        // COMPLETED and FAILED can both arrive for one job, and the watchdog can also fire; only
        // the first outcome starts a countdown, so CloseRequested is invoked at most once by the
        // timer.
        if (_autoCloseTimer is not null) return;
        // Counts down from 5 in one-second ticks; CloseRequested fires on the tick that reaches 0,
        // about five seconds after the outcome.
        _vm.AutoCloseSeconds = AutoCloseSeconds;
        _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _autoCloseTimer.Tick += (_, _) =>
        {
            _vm.AutoCloseSeconds--;
            if (_vm.AutoCloseSeconds <= 0)
            {
                _autoCloseTimer?.Stop();
                _autoCloseTimer = null;
                CloseRequested?.Invoke();
            }
        };
        _autoCloseTimer.Start();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        // Stopping the countdown first keeps a later tick from invoking CloseRequested a second
        // time.
        _autoCloseTimer?.Stop();
        _autoCloseTimer = null;
        CloseRequested?.Invoke();
    }

    private static string FormatDuration(int seconds)
    {
        // Examples: 45 gives "45s", 125 gives "2m 5s", 3725 gives "1h 2m" (seconds dropped above
        // an hour).
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{seconds / 60}m {seconds % 60}s";
        return $"{seconds / 3600}h {(seconds % 3600) / 60}m";
    }
}
