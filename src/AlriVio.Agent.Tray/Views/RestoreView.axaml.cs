/*
 * Code-behind for a restore wizard view. It owns a RestoreViewModel, connects it to the agent
 * pipe, and turns UI events into view-model calls. The constructor restores the saved mode, wires
 * the manifest callback, asks for the snapshot list and subscribes to pipe messages. Each response
 * is posted to the UI dispatcher before it changes the view model. Attaching to a window hooks
 * keyboard shortcuts, and detaching or calling Cleanup removes both that hook and the pipe
 * subscription. Next validates the current step, and a "started" restore reply is passed on to
 * ProgressRequested.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.ViewModels;

namespace AlriVio.Agent.Tray.Views
{
    /// <summary>
    /// Restore view with 3-mode wizard (Guided / Expert / AI).
    /// </summary>
    public partial class RestoreView : UserControl
    {
        /// <summary>
        /// True while OnPipeMessage is subscribed, so Cleanup unsubscribes only once. Only the
        /// constructor sets it, so after Cleanup the view stays off the pipe even if it is attached
        /// again.
        /// </summary>
        private bool _pipeAttached;
        /// <summary>
        /// Kept so Cleanup removes the key handler from the same window it was added to.
        /// </summary>
        private Window? _hostWindow;
        /// <summary>
        /// Also the DataContext, so bindings and the code-behind share one instance.
        /// </summary>
        private readonly RestoreViewModel _vm = new();

        /// <summary>
        /// Passes through to the view model, which decides when to raise it; the view never invokes
        /// it directly.
        /// </summary>
        public Action<BackupRestoreRequest>? RestoreRequested
        {
            get => _vm.RestoreRequested;
            set => _vm.RestoreRequested = value;
        }

        /// <summary>
        /// Forwarded to the view model; Escape and the Cancel button invoke it too.
        /// </summary>
        public Action? CloseRequested
        {
            get => _vm.CloseRequested;
            set => _vm.CloseRequested = value;
        }

        /// <summary>
        /// Wizard-level hook: called with (restoreJobId, targetPath) after the agent
        /// confirms a restore started.
        /// </summary>
        public Action<string, string>? ProgressRequested { get; set; }

        public RestoreView()
        {
            InitializeComponent();
            DataContext = _vm;
            I18n.T.Apply(this);

            // Restore last-used mode preference (persisted via TrayPrefs).
            _vm.Mode = ReadSavedMode();

            // Wire manifest lookup into the VM so the datagrid can populate
            // when the user selects a snapshot.
            _vm.ManifestRequested = jobId =>
            {
                // Called by the view model with a job id. The reply arrives later as
                // BACKUP_SNAPSHOT_MANIFEST_RESP and is handled in OnPipeMessage. Send failures are
                // swallowed.
                try
                {
                    Program.Pipe.Send(IpcMessage.Create("BACKUP_SNAPSHOT_MANIFEST_REQ",
                        new BackupSnapshotManifestRequest { JobId = jobId }));
                }
                catch { /* manifest load is best-effort */ }
            };

            // Initial snapshots fetch.
            try { Program.Pipe.Send(IpcMessage.Create("BACKUP_SNAPSHOTS_LIST_REQ", null)); }
            catch { /* best-effort */ }

            // The key hook needs the host window, which only exists once the control is in a
            // visual tree.
            AttachedToVisualTree += OnAttached;
            DetachedFromVisualTree += OnDetached;

            Program.Pipe.OnMessage += OnPipeMessage;
            _pipeAttached = true;
        }

        private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // If the top level is not a Window, no key handler is added and the Ctrl and Escape
            // shortcuts do nothing.
            _hostWindow = TopLevel.GetTopLevel(this) as Window;
            if (_hostWindow != null)
                _hostWindow.KeyDown += OnKeyDown;
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Cleanup();
        }

        /// <summary>
        /// Public so a host can tear the view down itself; the null check and the flag make a
        /// second call do nothing.
        /// </summary>
        public void Cleanup()
        {
            if (_hostWindow != null)
            {
                _hostWindow.KeyDown -= OnKeyDown;
                _hostWindow = null;
            }
            if (_pipeAttached)
            {
                Program.Pipe.OnMessage -= OnPipeMessage;
                _pipeAttached = false;
            }
        }

        /// <summary>
        /// "expert" gives Expert, "ai" gives Ai, and anything else, including a missing value or
        /// "Expert" (the match is case-sensitive), falls back to Guided.
        /// </summary>
        private static RestoreMode ReadSavedMode()
        {
            var saved = Util.TrayPrefs.Get("restoreLastMode");
            return saved switch
            {
                "expert" => RestoreMode.Expert,
                "ai"     => RestoreMode.Ai,
                _        => RestoreMode.Guided,
            };
        }

        /// <summary>
        /// Unrecognised types and null payloads are ignored. Each accepted payload is applied
        /// through Dispatcher.UIThread.Post so the view model changes only on the UI thread.
        /// </summary>
        private void OnPipeMessage(IpcMessage msg)
        {
            switch (msg.Type)
            {
                case "BACKUP_SNAPSHOTS_LIST_RESP":
                {
                    var resp = msg.GetPayload<BackupSnapshotsListResponse>();
                    if (resp != null)
                        Dispatcher.UIThread.Post(() => _vm.LoadSnapshotsList(resp));
                    break;
                }
                case "BACKUP_SNAPSHOT_MANIFEST_RESP":
                {
                    var resp = msg.GetPayload<BackupSnapshotManifestResponse>();
                    if (resp != null)
                        Dispatcher.UIThread.Post(() => _vm.LoadManifest(resp));
                    break;
                }
                case "BACKUP_BROWSE_RESP":
                {
                    // Legacy browse response.
                    var resp = msg.GetPayload<BackupBrowseResponse>();
                    if (resp != null)
                        Dispatcher.UIThread.Post(() => _vm.LoadLegacyBrowseResponse(resp));
                    break;
                }
                case "BACKUP_RESTORE_RESP":
                {
                    var resp = msg.GetPayload<BackupRestoreResponse>();
                    if (resp != null)
                        Dispatcher.UIThread.Post(() =>
                        {
                            // Known statuses map to localized text. Any other status is passed raw
                            // into the "unknown" message, and a missing target or message becomes
                            // an empty string.
                            _vm.StatusMessage = resp.Status switch
                            {
                                "started"         => I18n.T.Get("restore.status.started", ("target", resp.TargetPath ?? "")),
                                "already_running" => I18n.T.Get("restore.status.already_running"),
                                "no_source_job"   => I18n.T.Get("restore.status.no_source_job"),
                                "failed"          => I18n.T.Get("restore.status.failed", ("msg", resp.Message ?? "")),
                                _                 => I18n.T.Get("restore.status.unknown", ("status", resp.Status)),
                            };
                            // Only "started" opens progress. A missing job id becomes "", and a
                            // missing target falls back to the path chosen in the view model.
                            if (resp.Status == "started" && ProgressRequested != null)
                            {
                                var rid = resp.RestoreJobId ?? "";
                                var target = resp.TargetPath ?? _vm.TargetPath;
                                ProgressRequested(rid, target);
                            }
                        });
                    break;
                }
            }
        }

        // ---- Keyboard handling ----------------------------------------

        private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Ctrl+1/2/3 for mode switch.
            if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
            {
                // These are the top-row digit keys only. Other Ctrl combinations are left
                // unhandled so they keep bubbling.
                if (e.Key == Avalonia.Input.Key.D1)
                {
                    _vm.SwitchMode(RestoreMode.Guided);
                    e.Handled = true;
                }
                else if (e.Key == Avalonia.Input.Key.D2)
                {
                    _vm.SwitchMode(RestoreMode.Expert);
                    e.Handled = true;
                }
                else if (e.Key == Avalonia.Input.Key.D3)
                {
                    _vm.SwitchMode(RestoreMode.Ai);
                    e.Handled = true;
                }
            }
            else if (e.Key == Avalonia.Input.Key.Escape)
            {
                CloseRequested?.Invoke();
                e.Handled = true;
            }
        }

        // ---- Mode buttons ---------------------------------------------

        private void ModeGuided_Click(object? sender, RoutedEventArgs e) => _vm.SwitchMode(RestoreMode.Guided);
        private void ModeExpert_Click(object? sender, RoutedEventArgs e) => _vm.SwitchMode(RestoreMode.Expert);
        private void ModeAi_Click(object? sender, RoutedEventArgs e) => _vm.SwitchMode(RestoreMode.Ai);

        // ---- Wizard navigation ----------------------------------------

        private void StepBack_Click(object? sender, RoutedEventArgs e) => _vm.StepBack();

        /// <summary>
        /// Only the snapshot and file steps have guards; any other step advances at once. A failed
        /// guard shows a message and stays on the step.
        /// </summary>
        private void StepNext_Click(object? sender, RoutedEventArgs e)
        {
            if (_vm.Step == WizardStep.ChooseSnapshot)
            {
                // An unavailable snapshot counts as none, matching SnapshotTile_Tapped, which
                // refuses to select one.
                if (_vm.SelectedSnapshot == null || !_vm.SelectedSnapshot.IsAvailable)
                {
                    _vm.StatusMessage = I18n.T.Get("restore.guard.no_snapshot");
                    return;
                }
            }
            else if (_vm.Step == WizardStep.ChooseFiles)
            {
                if (_vm.SelectedFiles.Count == 0)
                {
                    _vm.StatusMessage = I18n.T.Get("restore.guard.no_files");
                    return;
                }
            }

            // Clears any earlier guard message once the step is allowed to move on.
            _vm.StatusMessage = "";
            _vm.StepNext();
        }

        private void SnapshotTile_Tapped(object? sender, RoutedEventArgs e)
        {
            // Taps on unavailable snapshots are ignored. A valid tap both selects the snapshot and
            // starts a manifest fetch for it.
            if (sender is Control ctrl && ctrl.DataContext is SnapshotVm snap && snap.IsAvailable)
            {
                _vm.SelectedSnapshot = snap;
                _vm.RequestManifest();
            }
        }

        private void FolderTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is TreeView tree && tree.SelectedItem is FolderNodeVm folder)
                _vm.SelectedFolder = folder;
        }

        private void FilesList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Mirrors the ListBox selection into SelectedFiles. The Contains checks make
            // ToggleFileSelection run only when membership has to change, so repeated events
            // cannot add a file twice.
            if (sender is not ListBox lb) return;
            // Mirror SelectedItems entries to SelectedFiles collection.
            foreach (var added in e.AddedItems)
            {
                if (added is FileEntryVm f && !_vm.SelectedFiles.Contains(f))
                {
                    f.IsSelected = true;
                    _vm.ToggleFileSelection(f);
                }
            }
            foreach (var removed in e.RemovedItems)
            {
                if (removed is FileEntryVm f && _vm.SelectedFiles.Contains(f))
                {
                    f.IsSelected = false;
                    _vm.ToggleFileSelection(f);
                }
            }
        }

        // ---- Destination folder browse -------------------------------

        private async void BrowseDestination_Click(object? sender, RoutedEventArgs e)
        {
            // Without a top level there is no storage provider to open a picker with.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            Avalonia.Platform.Storage.IStorageFolder? startFolder = null;
            // The current target is offered as the start folder. If it cannot be resolved, the
            // picker opens with no suggestion.
            try
            {
                if (!string.IsNullOrEmpty(_vm.TargetPath))
                    startFolder = await topLevel.StorageProvider
                        .TryGetFolderFromPathAsync(_vm.TargetPath);
            }
            catch { /* start folder is optional */ }

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = I18n.T.Get("restore.dest.picker.title"),
                    AllowMultiple = false,
                    SuggestedStartLocation = startFolder,
                });
            // A cancelled picker returns an empty list and leaves the target unchanged. So does a
            // result with an empty local path.
            if (folders.Count > 0)
            {
                var local = folders[0].Path.LocalPath;
                if (!string.IsNullOrWhiteSpace(local))
                    _vm.TargetPath = local;
            }
        }

        // ---- Restore trigger -----------------------------------------

        private void Restore_Click(object? sender, RoutedEventArgs e)
        {
            // Building and sending the request is left to the view model.
            _vm.TriggerRestore();
        }

        /// <summary>
        /// Same action as Escape: the view only signals, and the host decides how to close.
        /// </summary>
        private void Cancel_Click(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke();
    }
}
