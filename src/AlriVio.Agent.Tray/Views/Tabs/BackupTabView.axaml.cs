using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;
using AlriVio.Agent.Tray.ViewModels;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class BackupTabView : UserControl
{
    private readonly Logger _log = Logger.Instance;
    private readonly BackupPanelViewModel _vm = new();
    private DispatcherTimer? _pauseCountdownTimer;
    private DateTime? _pauseExpiresAt;
    private bool _pipeAttached;

    // Restore wizard window — singleton because there's no useful
    // multi-window restore scenario in v1, and we want one consistent
    // place where RestoreResultMsg updates can land.
    private Window? _browseWindow;
    private RestoreView? _restoreView;
    private Window? _progressWindow;
    private RestoreProgressView? _progressView;

    public BackupTabView()
    {
        InitializeComponent();
        DataContext = _vm;
        T.Apply(this);
        HistoryGrid.ItemsPanel = CreateHistoryGridPanel();
        HistoryGrid.ItemTemplate = CreateHistoryCellTemplate();
        FolderList.ItemsPanel = CreateFolderListPanel();
        FolderList.ItemTemplate = CreateFolderCardTemplate();
        FolderFilesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)FolderFileTemplate.Build(null!));

        Listen();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    // The tab control takes a tab that is not selected out of the tree; shown again, the view
    // listens to the service again and asks for what it missed meanwhile.
    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (!_pipeAttached) Listen();
    }

    private void Listen()
    {
        // Ask backupmgrd for the latest status so the panel isn't stuck
        // on the BC-derived defaults. Sent before subscribing — we want
        // the response back, but a fire-and-forget Send keeps the
        // constructor synchronous.
        try { Program.Pipe.Send(IpcMessage.Create("GET_STATUS", null)); }
        catch { /* pipe may not be connected */ }
        // The backup list fills the history heat map and the last-backup card.
        RequestSnapshotsList();

        Program.Pipe.OnMessage += OnPipeMessage;
        _pipeAttached = true;
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // The flag makes sure the handler is removed only once, even if the view is detached more
        // than once.
        if (_pipeAttached)
        {
            Program.Pipe.OnMessage -= OnPipeMessage;
            _pipeAttached = false;
        }
        // The countdown timer is stopped on detach so it does not keep ticking for a view that is
        // no longer shown.
        ClearPauseCountdown();
    }

    private void OnPipeMessage(IpcMessage msg)
    {
        switch (msg.Type)
        {
            case "STATUS_UPDATE":
            case "BACKUP_STARTED":
            case "BACKUP_RESUMED":
            case "BACKUP_PROGRESS":
            case "BACKUP_SCHEDULE":
            case "BACKUP_THROTTLED":
            case "BACKUP_COMPLETED":
            case "BACKUP_PAUSED":
            case "BACKUP_FAILED":
                // Posted to the UI dispatcher there, because the view model feeds bound controls;
                // the status pill and the pause countdown follow.
                OnBackupStatusReceived(msg);
                break;

            case "BACKUP_BROWSE_RESP":
                if (msg.GetPayload<BackupBrowseResponse>() is { } browseResp)
                    Dispatcher.UIThread.Post(() => OpenBrowseDialog(browseResp));
                break;

            case "BACKUP_SNAPSHOTS_LIST_RESP":
                if (msg.GetPayload<BackupSnapshotsListResponse>() is { } folderResp)
                {
                    // Both the restore dialog and the folder-detail cards
                    // consume the same response.
                    Dispatcher.UIThread.Post(() =>
                    {
                        _vm.ApplyFolderBrowseResponse(folderResp);
                        // Responses go to the wizard only while one is open. The folder-detail
                        // cards are always updated.
                        if (_restoreView?.DataContext is RestoreViewModel vm)
                            vm.LoadFolderBrowseResponse(folderResp);
                    });
                    // The folder page asks for the newest backup's manifest next.
                    OnDrillThroughSnapshotsReceived(msg);
                }
                break;

            case "BACKUP_SNAPSHOT_MANIFEST_RESP":
                if (msg.GetPayload<BackupSnapshotManifestResponse>() is { } manifestResp)
                    Dispatcher.UIThread.Post(() =>
                    {
                        _vm.ApplySnapshotManifestResponse(manifestResp);
                        // Also forward to the active Restore View if it's listening
                        // for file picker manifest responses (BACKUP-330)
                        if (_restoreView?.DataContext is RestoreViewModel vm)
                            vm.LoadSnapshotFiles(manifestResp);
                    });
                break;
        }
    }

    private void OpenBrowseDialog(BackupBrowseResponse resp)
    {
        _log.Agent($"[Backup] OpenBrowseDialog: entries={resp?.Entries?.Count ?? -1} existingWindow={_browseWindow is not null} existingVisible={_browseWindow?.IsVisible ?? false}");

        // A visible wizard is reused and only gets the new entries below. A new view and window
        // are built only when none exists or the old one is hidden.
        if (_browseWindow is null || !_browseWindow.IsVisible)
        {
            _restoreView = new RestoreView
            {
                RestoreRequested = req =>
                {
                    // Send restore request to backupmgrd
                    var sent = Program.Pipe.Send(IpcMessage.Create("BACKUP_RESTORE_REQ", req));
                    // If pipe is disconnected, show it in the restore status
                    if (!sent && _restoreView?.DataContext is RestoreViewModel vm)
                        vm.StatusMessage = T.Get("restore.status.pipe_disconnected");
                },
                CloseRequested = () => _browseWindow?.Close(),
                ProgressRequested = (jobId, target) =>
                {
                    Dispatcher.UIThread.Post(() => OpenRestoreProgressDialog(jobId, target));
                },
            };

            _browseWindow = new Window
            {
                Title           = T.Get("restore.window.title"),
                Width           = 864,
                Height          = 600,
                MinWidth        = 720,
                MinHeight       = 540,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content         = _restoreView,
                Icon            = TrayIconManager.LoadEmbeddedIcon(),
                Topmost         = true,
            };

            // Clearing both fields here lets the next browse response or pre-populated request
            // build a fresh window instead of reusing a closed one.
            _browseWindow.Closed += (_, _) =>
            {
                _restoreView?.Cleanup();
                _browseWindow = null;
                _restoreView = null;
            };

            // Find the MainWindow (top-level) as an owner for the dialog
            var owner = this.GetVisualRoot() as Window;

            // With no owning window, the dialog opens on its own and is not centered over an
            // owner.
            if (owner is not null)
                _browseWindow.Show(owner);
            else
                _browseWindow.Show();

            _browseWindow.Activate();
            _log.Agent($"[Backup] Restore wizard opened (owner={(owner is not null ? "MainWindow" : "<none>")}, topmost=true)");
        }

        // Now pass the actual response to the window for display
        if (_restoreView?.DataContext is RestoreViewModel resolvedVm)
            resolvedVm.LoadLegacyBrowseResponse(resp);
    }

    private void OpenRestoreProgressDialog(string restoreJobId, string targetPath)
    {
        // The restore's progress arrives as BACKUP_PROGRESS too; the panel leaves it to this dialog.
        _vm.RestoreJobIds.Add(restoreJobId);
        // Close the restore wizard
        _browseWindow?.Close();

        _progressView = new RestoreProgressView
        {
            TrackedJobId = restoreJobId,
            TargetPath = targetPath,
        };

        _progressWindow = new Window
        {
            Title           = T.Get("restore.progress.window.title"),
            Width           = 520,
            Height          = 380,
            MinWidth        = 480,
            MinHeight       = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content         = _progressView,
            Icon            = TrayIconManager.LoadEmbeddedIcon(),
            Topmost         = true,
        };

        // Nulling the fields on close lets the next progress request create a new window.
        var closedWindow = _progressWindow;
        var closedView = _progressView;
        _progressWindow.Closed += (_, _) =>
        {
            closedView?.Cleanup();
            if (ReferenceEquals(_progressWindow, closedWindow))
            {
                _progressWindow = null;
                _progressView = null;
            }
        };
        // Each view closes its own window, which need not be the newest progress window.
        closedView.CloseRequested = () => closedWindow.Close();

        var owner = this.GetVisualRoot() as Window;
        if (owner is not null)
            _progressWindow.Show(owner);
        else
            _progressWindow.Show();

        _progressWindow.Activate();
    }

    private void UpdateStatusPill()
    {
        // Any status other than the four known ones shows a dash in muted colours.
        var (label, fgKey, bgKey) = _vm.Status switch
        {
            "ok"       => ("OK",       "SuccessBrush",  "SuccessDimBrush"),
            "running"  => ("RUNNING",  "InfoBrush",     "InfoDimBrush"),
            "warning"  => ("WARNING",  "WarningBrush",  "WarningDimBrush"),
            "failed"   => ("FAILED",   "ErrorBrush",    "ErrorDimBrush"),
            _          => ("—",        "TextMuted",     "BgTertiary"),
        };
        StatusPillText.Text       = label;
        // The null-forgiving casts expect every brush key above to exist in the resources.
        StatusPillText.Foreground = (Avalonia.Media.IBrush)this.FindResource(fgKey)!;
        StatusPill.BorderBrush    = (Avalonia.Media.IBrush)this.FindResource(fgKey)!;
        StatusPill.Background     = (Avalonia.Media.IBrush)this.FindResource(bgKey)!;
    }

    private void OnPause15Click(object? sender, RoutedEventArgs e) => RequestPause(15);
    private void OnPause30Click(object? sender, RoutedEventArgs e) => RequestPause(30);
    private void OnPause60Click(object? sender, RoutedEventArgs e) => RequestPause(60);

    private void RequestPause(int minutes)
    {
        _log.Agent($"Backup pause requested for {minutes} minutes");
        Program.Pipe.Send(IpcMessage.Create("BACKUP_PAUSE_REQ", new { minutes }));
        _pauseExpiresAt = DateTime.UtcNow.AddMinutes(minutes);
        // Stopping the old timer before replacing it keeps repeated pause clicks from leaving
        // several timers ticking into the same text.
        _pauseCountdownTimer?.Stop();
        _pauseCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _pauseCountdownTimer.Tick += (_, _) => UpdatePauseCountdown();
        _pauseCountdownTimer.Start();
        // The first update runs right away so the text appears without waiting one second for the
        // first tick.
        UpdatePauseCountdown();
    }

    private void UpdatePauseCountdown()
    {
        if (_pauseExpiresAt is null)
            return;

        // Remaining time is measured from a UTC deadline, so a local clock or time zone change
        // does not shift it. A 15-minute pause first shows about "Auto-resume in 14:59".
        var remaining = _pauseExpiresAt.Value - DateTime.UtcNow;
        // Once the deadline passes, the timer stops and the text stays "Resuming...". This view
        // sends no resume request of its own at that point.
        if (remaining <= TimeSpan.Zero)
        {
            PauseCountdownText.Text = "Resuming...";
            _pauseCountdownTimer?.Stop();
            return;
        }

        // Only the minutes and seconds components are shown. Pauses from these buttons stay under
        // an hour once the first update runs, so the hours component is zero.
        PauseCountdownText.Text = $"Auto-resume in {remaining.Minutes:00}:{remaining.Seconds:00}";
    }

    private void ClearPauseCountdown()
    {
        _pauseCountdownTimer?.Stop();
        _pauseExpiresAt = null;
    }

    private void OnResumeNowClick(object? sender, RoutedEventArgs e)
    {
        _log.Agent("Backup resume requested");
        Program.Pipe.Send(IpcMessage.Create("BACKUP_RESUME_REQ", null));
        ClearPauseCountdown();
    }

    private void BtnRestore_Click(object? sender, RoutedEventArgs e)
    {
        // Open the Restore drawer. Backup stays exactly as the customer
        // last saw it — no mode swap, no panel switch. The button works
        // even mid-backup because the drawer is a separate view.
        var sent = Program.Pipe.Send(IpcMessage.Create("BACKUP_BROWSE_REQ", null));
        _log.Agent($"[Backup] Tray restore CTA clicked — BackupBrowseReq sent={sent} pipeConnected={Program.Pipe.IsConnected}");
    }

    private void BtnOpenFolders_Click(object? sender, RoutedEventArgs e) => _vm.OpenFolders();
    private void BtnBackToDefault_Click(object? sender, RoutedEventArgs e) => _vm.BackToDefault();

    private void FolderCard_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is Control control && control.DataContext is BackupProtectedFolderVm folder)
        {
            _vm.OpenFolderDetail(folder);

            // Fire a snapshot list request so the drill-in can populate the
            // per-snapshot cards.
            RequestSnapshotsList();
        }
    }

    private static void RequestSnapshotsList()
    {
        try { Program.Pipe.Send(IpcMessage.Create("BACKUP_SNAPSHOTS_LIST_REQ", null)); }
        catch { /* ignore */ }
    }

    private void BtnBackToFolders_Click(object? sender, RoutedEventArgs e) => _vm.BackToFolders();

    private void FolderFilesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox lb)
            _vm.FolderSelectedCount = lb.SelectedItems?.Count ?? 0;
    }

    private void BtnRestoreSelection_Click(object? sender, RoutedEventArgs e)
    {
        // Without a source job id or at least one non-empty path there is nothing to restore, so
        // no dialog opens.
        if (FolderFilesList?.SelectedItems is null) return;
        var jobId = _vm.FolderDetailSourceJobId;
        if (string.IsNullOrEmpty(jobId)) return;

        // Collect selected paths. SelectedItems are BackupFolderFileVm.
        var paths = new System.Collections.Generic.List<string>();
        foreach (var item in FolderFilesList.SelectedItems)
            if (item is BackupFolderFileVm f && !string.IsNullOrEmpty(f.Path))
                paths.Add(f.Path);
        if (paths.Count == 0) return;

        OpenPrePopulatedRestoreDialog(jobId, _vm.FolderDetailSourceLabel, paths);
    }

    private void OpenPrePopulatedRestoreDialog(string jobId, string sourceLabel, System.Collections.Generic.IReadOnlyList<string> paths)
    {
        // Re-use the wizard's existing window logic.
        if (_browseWindow is not null && _browseWindow.IsVisible)
        {
            // Don't blow away an in-progress operation; if that's the case, ignore the
            // request entirely rather than silently destroying the user's wizard state.
            return;
        }

        _restoreView = new RestoreView
        {
            RestoreRequested = req =>
            {
                var sent = Program.Pipe.Send(IpcMessage.Create("BACKUP_RESTORE_REQ", req));
                if (!sent && _restoreView?.DataContext is RestoreViewModel vm)
                    vm.StatusMessage = T.Get("restore.status.pipe_disconnected");
            },
            CloseRequested = () => _browseWindow?.Close(),
            ProgressRequested = (jId, target) => Dispatcher.UIThread.Post(() => OpenRestoreProgressDialog(jId, target)),
        };

        _browseWindow = new Window
        {
            Title           = T.Get("restore.window.title"),
            Width           = 864,
            Height          = 600,
            MinWidth        = 720,
            MinHeight       = 540,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content         = _restoreView,
            Icon            = TrayIconManager.LoadEmbeddedIcon(),
            Topmost         = true,
        };

        _browseWindow.Closed += (_, _) =>
        {
            _restoreView?.Cleanup();
            _browseWindow = null;
            _restoreView = null;
        };

        var owner = this.GetVisualRoot() as Window;
        if (owner is not null)
            _browseWindow.Show(owner);
        else
            _browseWindow.Show();

        _browseWindow.Activate();

        // The selected paths are passed in only after the window is shown, and only when the view
        // exposes a RestoreViewModel.
        if (_restoreView?.DataContext is RestoreViewModel resolvedVm)
            resolvedVm.InitializePrePopulated(jobId, sourceLabel, paths);
    }
}
