using System.Collections.ObjectModel;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.Util;

namespace AlriVio.Agent.Tray.ViewModels;

/// <summary>
/// State of the restore wizard: the backup chosen, its folder tree and files, the files picked,
/// the destination, and the guided steps. Every Load* is safe to call again with the same
/// response, since the wizard and the backup tab both forward each reply.
/// </summary>
public sealed class RestoreViewModel : NotifyBase
{
    private RestoreMode _mode = RestoreMode.Guided;
    private WizardStep _step = WizardStep.ChooseSnapshot;
    private string _statusMessage = "";
    private string _targetPath = "";
    private bool _restoreInPlace;
    private bool _keepStructure = true;
    private string _searchQuery = "";
    private SnapshotVm? _selectedSnapshot;
    private FolderNodeVm? _selectedFolder;
    // Job whose manifest was asked for, and job whose files are loaded.
    private string? _requestedJobId;
    private string? _loadedJobId;
    private readonly List<FileEntryVm> _allFiles = new();

    /// <summary>
    /// These derive from SelectedFiles, whose changes do not raise them, so they are raised by
    /// hand.
    /// </summary>
    private static readonly string[] SelectionNames =
        { nameof(SelectedSummary), nameof(CanRestore), nameof(RestoreButtonLabel) };
    private static readonly string[] TargetNames =
        { nameof(TargetEditable), nameof(ConfirmModeLabel), nameof(CanRestore) };

    public Action<BackupRestoreRequest>? RestoreRequested { get; set; }
    public Action? CloseRequested { get; set; }
    public Action<string>? ManifestRequested { get; set; }

    public ObservableCollection<SnapshotVm> Snapshots { get; } = new();
    public ObservableCollection<FolderNodeVm> FolderTree { get; } = new();
    public ObservableCollection<FileEntryVm> CurrentFolderFiles { get; } = new();
    public ObservableCollection<FileEntryVm> SelectedFiles { get; } = new();

    public RestoreMode Mode
    {
        get => _mode;
        set => Set(ref _mode, value, new[] { nameof(IsGuidedMode), nameof(IsExpertMode), nameof(IsAiMode), nameof(ConfirmModeLabel) });
    }

    public bool IsGuidedMode => _mode == RestoreMode.Guided;
    public bool IsExpertMode => _mode == RestoreMode.Expert;
    public bool IsAiMode => _mode == RestoreMode.Ai;

    public WizardStep Step
    {
        get => _step;
        set => Set(ref _step, value, new[]
        {
            nameof(IsStepSnapshot), nameof(IsStepFiles), nameof(IsStepDestination), nameof(IsStepConfirm),
            nameof(StepLabel), nameof(GuidedTitle), nameof(GuidedSubtitle), nameof(CanGoBack), nameof(NextLabel),
        });
    }

    public bool IsStepSnapshot => _step == WizardStep.ChooseSnapshot;
    public bool IsStepFiles => _step == WizardStep.ChooseFiles;
    public bool IsStepDestination => _step == WizardStep.ChooseDestination;
    public bool IsStepConfirm => _step == WizardStep.Confirm;

    public string StepLabel => $"Step {(int)_step} of 4";

    public string GuidedTitle => _step switch
    {
        WizardStep.ChooseSnapshot => "Choose a backup",
        WizardStep.ChooseFiles => "Choose the files",
        WizardStep.ChooseDestination => "Choose where to restore",
        _ => "Check and restore",
    };

    public string GuidedSubtitle => _step switch
    {
        WizardStep.ChooseSnapshot => "The newest backup is recommended.",
        WizardStep.ChooseFiles => "Pick a folder, then click the files you want back.",
        WizardStep.ChooseDestination => "Restore to a new folder, or over the original files.",
        _ => "Nothing is changed until you click Restore.",
    };

    /// <summary>
    /// Back and Next move by one enum value, so the steps need consecutive values in wizard order.
    /// </summary>
    public bool CanGoBack => _step > WizardStep.ChooseSnapshot;
    public string NextLabel => _step == WizardStep.Confirm ? "Restore" : "Next →";

    public string StatusMessage
    {
        get => _statusMessage;
        set => Set(ref _statusMessage, value ?? "");
    }

    public string TargetPath
    {
        get => _targetPath;
        set => Set(ref _targetPath, value ?? "", TargetNames);
    }

    public bool RestoreInPlace
    {
        get => _restoreInPlace;
        set => Set(ref _restoreInPlace, value, TargetNames);
    }

    public bool TargetEditable => !_restoreInPlace;

    public bool KeepStructure
    {
        get => _keepStructure;
        set => Set(ref _keepStructure, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // The list is refreshed only when the query actually changes.
            if (Set(ref _searchQuery, value ?? "")) RefreshCurrentFiles();
        }
    }

    /// <summary>Choosing another backup asks for its file list.</summary>
    public SnapshotVm? SelectedSnapshot
    {
        get => _selectedSnapshot;
        set
        {
            // The old entry is deselected even when the same one is set again; it is selected
            // again just below.
            if (_selectedSnapshot is not null) _selectedSnapshot.IsSelected = false;
            Set(ref _selectedSnapshot, value, new[] { nameof(SelectedSnapshotLabel), nameof(CanRestore) });
            if (value is null) return;
            value.IsSelected = true;
            // Reselecting an already requested backup sends no new request.
            RequestManifest();
        }
    }

    public FolderNodeVm? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (Set(ref _selectedFolder, value)) RefreshCurrentFiles();
        }
    }

    public string SelectedSnapshotLabel => _selectedSnapshot?.Label ?? "—";
    public string SelectedSummary => $"{SelectedFiles.Count} file(s) selected";
    public string ConfirmModeLabel => _restoreInPlace
        ? "Over the original files"
        : (_keepStructure ? "Into the folder, keeping subfolders" : "Into the folder");
    public string RestoreButtonLabel => $"Restore {SelectedFiles.Count} file(s)";
    /// <summary>
    /// Restoring in place needs no target; otherwise a blank or whitespace-only target blocks the
    /// restore.
    /// </summary>
    public bool CanRestore => _selectedSnapshot is not null && SelectedFiles.Count > 0
                              && (_restoreInPlace || !string.IsNullOrWhiteSpace(_targetPath));

    public void SwitchMode(RestoreMode mode)
    {
        Mode = mode;
        // Stored in lower case; for example, Expert is stored as "expert".
        TrayPrefs.Set("restoreLastMode", mode.ToString().ToLowerInvariant());
    }

    public void StepBack()
    {
        if (CanGoBack) Step = _step - 1;
    }

    /// <summary>From the last step, Next starts the restore.</summary>
    public void StepNext()
    {
        if (_step == WizardStep.Confirm) TriggerRestore();
        else Step = _step + 1;
    }

    public void RequestManifest()
    {
        var jobId = _selectedSnapshot?.JobId;
        // An empty job id is never requested, and the same job is never asked for twice in a row.
        if (string.IsNullOrEmpty(jobId) || jobId == _requestedJobId) return;
        _requestedJobId = jobId;
        ManifestRequested?.Invoke(jobId);
    }

    public void ToggleFileSelection(FileEntryVm file)
    {
        // A file that is not selected fails to be removed and so is added; a second click removes
        // it.
        if (!SelectedFiles.Remove(file)) SelectedFiles.Add(file);
        Raise(SelectionNames);
    }

    public void TriggerRestore()
    {
        if (!CanRestore || _selectedSnapshot is null)
        {
            StatusMessage = SelectedFiles.Count == 0 ? I18n.T.Get("restore.guard.no_files") : "Choose where to restore first.";
            return;
        }
        RestoreRequested?.Invoke(new BackupRestoreRequest
        {
            SourceJobId = _selectedSnapshot.JobId,
            Paths = SelectedFiles.Select(f => f.FullPath).ToList(),
            TargetPath = _restoreInPlace ? null : _targetPath,
            KeepStructure = _keepStructure,
        });
    }

    /// <summary>Rebuilds the backup list, newest first; the chosen backup stays chosen.</summary>
    public void LoadSnapshotsList(BackupSnapshotsListResponse resp)
    {
        // The id is read before Clear, because the old entries are thrown away.
        var selectedId = _selectedSnapshot?.JobId;
        Snapshots.Clear();
        SnapshotVm? keep = null;
        foreach (var s in resp.Snapshots)
        {
            var vm = new SnapshotVm
            {
                JobId = s.JobId,
                Label = BackupPanelViewModel.FormatDate(s.CompletedAt),
                Subtitle = $"{s.FileCount} file(s) · {BackupPanelViewModel.FormatSize(s.TotalBytes)}",
                IsAvailable = !string.IsNullOrEmpty(s.JobId),
                IsRecommended = Snapshots.Count == 0,
            };
            Snapshots.Add(vm);
            if (vm.JobId == selectedId) keep = vm;
        }
        // Selecting the new entry for the same job sends no second request, because that id was
        // already requested.
        if (keep is not null) SelectedSnapshot = keep;
    }

    public void LoadFolderBrowseResponse(BackupSnapshotsListResponse resp) => LoadSnapshotsList(resp);

    /// <summary>Files of the backup whose manifest was asked for; other jobs' manifests are ignored.</summary>
    public void LoadManifest(BackupSnapshotManifestResponse resp)
    {
        // Replies for other jobs and a repeat of the loaded job are ignored. This way a reply
        // forwarded by both the wizard and the backup tab loads only once.
        if (resp.JobId != _requestedJobId || resp.JobId == _loadedJobId) return;
        if (!string.IsNullOrEmpty(resp.Error))
        {
            // _loadedJobId is left unchanged, so a later good reply for this job still loads.
            StatusMessage = resp.Error;
            return;
        }
        LoadEntries(resp.JobId, resp.Files);
    }

    public void LoadSnapshotFiles(BackupSnapshotManifestResponse resp) => LoadManifest(resp);

    /// <summary>The latest backup with its entries in one reply: it becomes the chosen backup.</summary>
    public void LoadLegacyBrowseResponse(BackupBrowseResponse resp)
    {
        if (string.IsNullOrEmpty(resp.JobId) || resp.JobId == _loadedJobId) return;
        var snap = Snapshots.FirstOrDefault(s => s.JobId == resp.JobId);
        if (snap is null)
        {
            // An unknown job is put at the top as the newest backup.
            snap = new SnapshotVm { JobId = resp.JobId, Label = "Latest backup", IsRecommended = Snapshots.Count == 0 };
            Snapshots.Insert(0, snap);
        }
        // This is set before SelectedSnapshot, so the setter's request sees the job as already
        // asked for and sends nothing.
        _requestedJobId = resp.JobId;
        SelectedSnapshot = snap;
        LoadEntries(resp.JobId, resp.Entries);
    }

    /// <summary>Opens the wizard on the destination step with the given files of one backup already picked.</summary>
    public void InitializePrePopulated(string jobId, string label, IReadOnlyList<string> paths)
    {
        // Both are set first, so selecting the backup sends no request. A manifest for this job
        // that arrives later is then ignored instead of wiping the picked files.
        _requestedJobId = _loadedJobId = jobId;
        var snap = new SnapshotVm { JobId = jobId, Label = string.IsNullOrEmpty(label) ? jobId : label };
        Snapshots.Add(snap);
        SelectedSnapshot = snap;
        // These entries carry no size, so the files show no size text.
        LoadEntries(jobId, paths.Select(p => new BackupBrowseEntry { Path = p }).ToList());
        foreach (var file in _allFiles)
        {
            file.IsSelected = true;
            SelectedFiles.Add(file);
        }
        Raise(SelectionNames);
        Mode = RestoreMode.Guided;
        // Mode is set directly, not through SwitchMode, so the saved preference stays unchanged.
        Step = WizardStep.ChooseDestination;
    }

    private void LoadEntries(string jobId, List<BackupBrowseEntry> entries)
    {
        // The files are new objects, so the previous selection is cleared with them.
        _loadedJobId = jobId;
        _allFiles.Clear();
        SelectedFiles.Clear();
        FolderTree.Clear();
        // Folder paths match ignoring case, so "Docs" and "docs" share one node.
        var folders = new Dictionary<string, FolderNodeVm>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries.Where(e => !e.IsDirectory && !string.IsNullOrEmpty(e.Path)))
        {
            // Either separator splits the path; for example, "C:\Docs\a.txt" gives folder
            // "C:\Docs" and name "a.txt". No separator, or only a leading one, puts the file in
            // the root node "".
            var slash = entry.Path.LastIndexOfAny(new[] { '\\', '/' });
            var file = new FileEntryVm
            {
                Name = entry.Path[(slash + 1)..],
                FullPath = entry.Path,
                Size = entry.Size > 0 ? BackupPanelViewModel.FormatSize(entry.Size) : "",
            };
            _allFiles.Add(file);
            Folder(folders, slash > 0 ? entry.Path[..slash] : "").Files.Add(file);
        }
        Raise(SelectionNames);
        // Null when no folder has files.
        SelectedFolder = folders.Values.FirstOrDefault(f => f.FileCount > 0);
        // This runs even when the selection stays null, so the previous backup's files are
        // cleared.
        RefreshCurrentFiles();
    }

    /// <summary>The node for a folder path, created with its parents on first use.</summary>
    private FolderNodeVm Folder(Dictionary<string, FolderNodeVm> folders, string path)
    {
        // Each parent is created once. For example, "C:\Docs\Sub" builds C: > Docs > Sub, with
        // "C:" at the top level.
        if (folders.TryGetValue(path, out var node)) return node;
        var slash = path.LastIndexOfAny(new[] { '\\', '/' });
        node = new FolderNodeVm { FullPath = path, DisplayLabel = path.Length == 0 ? "/" : path[(slash + 1)..] };
        folders[path] = node;
        // A separator only at index 0, as in "/x", makes a top-level node labelled "x".
        if (slash > 0) Folder(folders, path[..slash]).Children.Add(node);
        else FolderTree.Add(node);
        return node;
    }

    /// <summary>A search lists matching files of the whole backup; otherwise the chosen folder's files.</summary>
    private void RefreshCurrentFiles()
    {
        CurrentFolderFiles.Clear();
        // A search covers every file of the backup, not just the chosen folder; the query is
        // trimmed and case is ignored.
        var files = string.IsNullOrWhiteSpace(_searchQuery)
            ? _selectedFolder?.Files ?? new List<FileEntryVm>()
            : _allFiles.Where(f => f.Name.Contains(_searchQuery.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var f in files) CurrentFolderFiles.Add(f);
    }
}
