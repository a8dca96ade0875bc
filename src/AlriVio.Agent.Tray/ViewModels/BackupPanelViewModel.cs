using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.ViewModels;

/// <summary>
/// The backup tab: status and running job from the BACKUP_* messages, history and protected
/// folders from the backup list and plan, and the folder drill-in (files of a folder in the newest
/// backup). Progress of restore jobs, which arrives under the same message types, is ignored.
/// </summary>
public sealed class BackupPanelViewModel : NotifyBase
{
    private string _status = "";
    private BackupView _view = BackupView.Default;
    private BackupPlanInfo? _plan;
    private List<BackupSnapshotInfo> _snapshots = new();
    private string? _nextRun;
    private bool _isRunning, _isPaused, _isThrottled;
    private int _percent;
    private string _formattedSize = "", _formattedSpeed = "", _formattedEta = "", _phase = "";
    private BackupProtectedFolderVm? _detailFolder;
    private string? _detailJobId;
    private string _folderDetailSourceJobId = "", _folderDetailSourceLabel = "";
    private bool _folderDetailLoading;
    private int _folderSelectedCount;
    private int _daysWithBackup;

    /// <summary>
    /// The three view flags all derive from _view, so SetView raises them together.
    /// </summary>
    private static readonly string[] ViewNames = { nameof(IsDefaultView), nameof(IsFoldersView), nameof(IsFolderDetailView) };
    /// <summary>
    /// These properties have no setters and derive from _plan, _snapshots and ProtectedFolders, so
    /// they are raised by hand after the plan or the backup list changes.
    /// </summary>
    private static readonly string[] SummaryNames =
    {
        nameof(HasEncryption), nameof(HeatmapStatsText), nameof(LastBackup), nameof(LastCardSubtitle), nameof(NextBackup),
        nameof(HasProtectedFolders), nameof(FoldersButtonSubtitle), nameof(ProtectedFoldersCount), nameof(ProtectedSizeText),
        nameof(ProtectedFilesText), nameof(HasPrimaryPlan), nameof(PrimaryPlanWithLabel),
    };
    /// <summary>
    /// Both depend on the loading flag, FolderFiles and whether any backup exists, so they are
    /// raised when loading flips and when the backup list arrives.
    /// </summary>
    private static readonly string[] DetailNames = { nameof(FolderDetailShowEmpty), nameof(FolderDetailEmptyText) };

    /// <summary>Restore and verify jobs; their BACKUP_PROGRESS/COMPLETED/FAILED are not backups.</summary>
    public HashSet<string> RestoreJobIds { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<BackupDayCellVm> DayCells { get; } = new();
    public ObservableCollection<BackupProtectedFolderVm> ProtectedFolders { get; } = new();
    public ObservableCollection<BackupFolderFileVm> FolderFiles { get; } = new();

    /// <summary>ok, running, warning or failed; empty before the first status.</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool IsDefaultView => _view == BackupView.Default;
    public bool IsFoldersView => _view == BackupView.Folders;
    public bool IsFolderDetailView => _view == BackupView.FolderDetail;

    /// <summary>
    /// A null, empty or "none" mode all count as unencrypted.
    /// </summary>
    public bool HasEncryption => !string.IsNullOrEmpty(_plan?.EncryptionMode) && _plan.EncryptionMode != "none";
    /// <summary>
    /// Counts days, not backups: three backups on one day add 1.
    /// </summary>
    public string HeatmapStatsText => $"{_daysWithBackup}/30 days";
    /// <summary>
    /// Index 0 is the newest backup, because the list arrives newest first.
    /// </summary>
    public string LastBackup => _snapshots.Count > 0 ? FormatDate(_snapshots[0].CompletedAt) : "—";
    public string LastCardSubtitle => _snapshots.Count > 0
        ? $"{_snapshots[0].FileCount} files · {FormatSize(_snapshots[0].TotalBytes)}" : "";
    /// <summary>
    /// A next run from STATUS_UPDATE wins over the plan's schedule text, and a dash shows when
    /// neither is set.
    /// </summary>
    public string NextBackup => !string.IsNullOrEmpty(_nextRun) ? FormatDate(_nextRun)
        : !string.IsNullOrEmpty(_plan?.ScheduleText) ? _plan.ScheduleText : "—";

    public bool HasProtectedFolders => ProtectedFolders.Count > 0;
    public string ProtectedFoldersCount => ProtectedFolders.Count.ToString(CultureInfo.InvariantCulture);
    public string ProtectedSizeText => _snapshots.Count > 0 ? FormatSize(_snapshots[0].TotalBytes) : "—";
    public string ProtectedFilesText => _snapshots.Count > 0 ? _snapshots[0].FileCount.ToString(CultureInfo.InvariantCulture) : "—";
    public string FoldersButtonSubtitle => $"{ProtectedFolders.Count} folder(s) · {ProtectedSizeText}";
    public bool HasPrimaryPlan => _plan is not null;
    public string PrimaryPlanWithLabel => _plan is null ? "" : $"Plan: {new BackupPlanDisplay(_plan).Name}";

    public bool IsRunning { get => _isRunning; private set => Set(ref _isRunning, value); }
    public bool IsPaused { get => _isPaused; private set => Set(ref _isPaused, value); }
    public bool IsThrottled { get => _isThrottled; private set => Set(ref _isThrottled, value); }
    public int Percent { get => _percent; private set => Set(ref _percent, value); }
    public string FormattedSize { get => _formattedSize; private set => Set(ref _formattedSize, value); }
    public string FormattedSpeed { get => _formattedSpeed; private set => Set(ref _formattedSpeed, value); }
    public string FormattedEta { get => _formattedEta; private set => Set(ref _formattedEta, value); }
    public string Phase { get => _phase; private set => Set(ref _phase, value); }

    public string FolderDetailFolderName => _detailFolder?.Name ?? "";
    public string FolderDetailSourceJobId { get => _folderDetailSourceJobId; private set => Set(ref _folderDetailSourceJobId, value); }
    public string FolderDetailSourceLabel { get => _folderDetailSourceLabel; private set => Set(ref _folderDetailSourceLabel, value); }
    public bool FolderDetailLoading { get => _folderDetailLoading; private set => Set(ref _folderDetailLoading, value, DetailNames); }
    public bool FolderDetailShowEmpty => !_folderDetailLoading && FolderFiles.Count == 0;
    public string FolderDetailEmptyText => _snapshots.Count == 0
        ? "No backup has been made yet."
        : "No files from this folder in the latest backup.";

    public int FolderSelectedCount
    {
        get => _folderSelectedCount;
        // The summary and flag derive from the count, so they are raised with it; a change to
        // FolderFiles alone raises neither.
        set => Set(ref _folderSelectedCount, value, new[] { nameof(FolderSelectedSummary), nameof(HasFolderSelection) });
    }

    public string FolderSelectedSummary => $"{_folderSelectedCount} of {FolderFiles.Count} file(s) selected";
    public bool HasFolderSelection => _folderSelectedCount > 0;

    /// <summary>The job every BACKUP_* message names; BACKUP_STARTED also gives its kind (backup, restore, verify).</summary>
    private sealed class JobRef
    {
        public string JobId { get; set; } = "";
        public string? JobType { get; set; }
    }

    /// <summary>BACKUP_SCHEDULE carries the backup config: a list of plans, or one plan.</summary>
    private sealed class PlanList
    {
        public List<BackupPlanInfo>? Plans { get; set; }
    }

    /// <summary>Applies one STATUS_UPDATE, BACKUP_SCHEDULE or BACKUP_* message.</summary>
    public void HandleMessage(IpcMessage msg)
    {
        // For payloads without a job id, JobId stays empty and the restore filter below lets the
        // message through.
        var job = msg.GetPayload<JobRef>();
        // Only BACKUP_STARTED names the kind, and a missing kind counts as a backup. A restore or
        // verify id is remembered so its later messages with the same id are dropped.
        if (msg.Type == "BACKUP_STARTED" && job is { JobId.Length: > 0, JobType: { } kind } && kind != "backup")
            RestoreJobIds.Add(job.JobId);
        // This returns before the switch, so a restore's own BACKUP_STARTED never marks the backup
        // as running. Ids match ignoring case.
        if (!string.IsNullOrEmpty(job?.JobId) && RestoreJobIds.Contains(job.JobId)) return;
        switch (msg.Type)
        {
            case "STATUS_UPDATE":
                if (msg.GetPayload<StatusPayload>() is not { } s) return;
                // A null status becomes empty, the same as before the first status.
                Status = s.BackupStatus ?? "";
                IsRunning = Status == "running";
                _nextRun = s.BackupNextScheduled;
                Raise(nameof(NextBackup));
                break;
            case "BACKUP_SCHEDULE":
                // A payload with a Plans list uses its first plan, and an empty list gives null so
                // the message is ignored. Otherwise the payload is read as one plan.
                var plan = msg.GetPayload<PlanList>()?.Plans is { } plans ? plans.FirstOrDefault() : msg.GetPayload<BackupPlanInfo>();
                if (plan is null) return;
                _plan = plan;
                // The cards are rebuilt from scratch, so a source path dropped from the plan
                // disappears.
                ProtectedFolders.Clear();
                foreach (var path in plan.SourcePaths) ProtectedFolders.Add(FolderCard(path));
                Raise(SummaryNames);
                break;
            case "BACKUP_STARTED":
            case "BACKUP_RESUMED":
                Status = "running";
                IsRunning = true;
                // A start or resume clears both pause and throttle.
                IsPaused = IsThrottled = false;
                Phase = "Backing up";
                break;
            case "BACKUP_PROGRESS":
                if (msg.GetPayload<BackupProgressPayload>() is not { } p) return;
                Status = "running";
                IsRunning = true;
                // Out-of-range values are pinned: 105 shows 100 and -1 shows 0.
                Percent = Math.Clamp(p.PercentComplete, 0, 100);
                FormattedSize = $"{FormatSize(p.BytesProcessed)} / {FormatSize(p.TotalBytes)}";
                FormattedSpeed = $"{p.SpeedMbps:F1} MB/s";
                // For example, 3725 s shows as "1:02:05". Zero or negative shows a dash.
                FormattedEta = p.EtaSeconds > 0 ? TimeSpan.FromSeconds(p.EtaSeconds).ToString(@"h\:mm\:ss") : "—";
                // While paused, the "Paused" phase is kept instead of being replaced by a file
                // name.
                if (!IsPaused) Phase = string.IsNullOrEmpty(p.CurrentFile) ? "Backing up" : Path.GetFileName(p.CurrentFile);
                break;
            case "BACKUP_THROTTLED":
                IsThrottled = true;
                Phase = "Throttled";
                break;
            case "BACKUP_PAUSED":
                IsPaused = true;
                Phase = "Paused";
                break;
            case "BACKUP_COMPLETED":
            case "BACKUP_FAILED":
                // Only an explicit Success of false fails a completion; a missing payload or null
                // Success counts as success.
                var ok = msg.Type == "BACKUP_COMPLETED" && msg.GetPayload<BackupCompletedPayload>()?.Success != false;
                Status = ok ? "ok" : "failed";
                IsRunning = IsPaused = IsThrottled = false;
                // A failure keeps the last percent reached.
                Percent = ok ? 100 : Percent;
                Phase = ok ? "Completed" : "Failed";
                break;
        }
    }

    /// <summary>The backup list (newest first): history cells, last backup, protected totals.</summary>
    public void ApplyFolderBrowseResponse(BackupSnapshotsListResponse resp)
    {
        _snapshots = resp.Snapshots.ToList();
        // Backups are counted per local calendar day. Times that fail to parse are left out of the
        // heatmap but stay in _snapshots.
        var byDay = _snapshots
            .Select(s => DateTime.TryParse(s.CompletedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime().Date : (DateTime?)null)
            .Where(d => d is not null)
            .GroupBy(d => d!.Value)
            .ToDictionary(g => g.Key, g => g.Count());
        DayCells.Clear();
        _daysWithBackup = 0;
        // Thirty cells, oldest first, from 29 days ago through today; older backups are not shown.
        for (var day = DateTime.Today.AddDays(-29); day <= DateTime.Today; day = day.AddDays(1))
        {
            var count = byDay.GetValueOrDefault(day);
            if (count > 0) _daysWithBackup++;
            DayCells.Add(new BackupDayCellVm
            {
                Date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Background = Brush(count > 0 ? "SuccessBrush" : "BgTertiary"),
                Tooltip = count > 0 ? $"{day:yyyy-MM-dd}: {count} backup(s)" : $"{day:yyyy-MM-dd}: none",
            });
        }
        // Each card is replaced because its status and last-saved text are computed once, from
        // _snapshots, when the card is built.
        foreach (var i in Enumerable.Range(0, ProtectedFolders.Count))
            ProtectedFolders[i] = FolderCard(ProtectedFolders[i].Path);
        Raise(SummaryNames);
        Raise(DetailNames);
    }

    public void OpenFolders() => SetView(BackupView.Folders);
    public void BackToDefault() => SetView(BackupView.Default);
    public void BackToFolders() => SetView(BackupView.Folders);

    /// <summary>Shows the folder's page; its files come from the newest backup's manifest.</summary>
    public void OpenFolderDetail(BackupProtectedFolderVm folder)
    {
        _detailFolder = folder;
        // Clearing the awaited job makes a late manifest for the previous folder be ignored until
        // the list reply names a new job.
        _detailJobId = null;
        FolderFiles.Clear();
        FolderDetailSourceJobId = FolderDetailSourceLabel = "";
        FolderSelectedCount = 0;
        // Loading stays on until the manifest arrives or the list turns out to have no backup.
        FolderDetailLoading = true;
        Raise(nameof(FolderDetailFolderName), nameof(FolderSelectedSummary));
        SetView(BackupView.FolderDetail);
    }

    /// <summary>The backup list for the folder page: returns the job id whose manifest to ask for next.</summary>
    public string OnSnapshotsListForDetail(BackupSnapshotsListResponse? resp)
    {
        // An empty return means there is nothing to request, and loading ends so the empty text
        // shows.
        _detailJobId = resp?.Snapshots.FirstOrDefault()?.JobId;
        if (_detailJobId is null) FolderDetailLoading = false;
        return _detailJobId ?? "";
    }

    /// <summary>The manifest asked for by the folder page: the files under the folder.</summary>
    public void OnManifestForDetail(BackupSnapshotManifestResponse? resp)
    {
        // Only the awaited manifest applies. Clearing the id afterwards makes a second copy of the
        // same reply a no-op.
        if (resp is null || _detailFolder is null || resp.JobId != _detailJobId) return;
        _detailJobId = null;
        // Trailing separators are trimmed, so "C:\Docs\" and "C:\Docs" match the same files.
        var prefix = _detailFolder.Path.TrimEnd('\\', '/');
        FolderFiles.Clear();
        // The character after the prefix must be a separator, so "C:\Docs" does not take
        // "C:\Docs2\a.txt". The length check keeps that index in range and drops the folder's own
        // entry. Case is ignored.
        foreach (var f in resp.Files.Where(f => !f.IsDirectory && f.Path.Length > prefix.Length && f.Path[prefix.Length] is '\\' or '/'
                                                && f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            FolderFiles.Add(new BackupFolderFileVm
            {
                Path = f.Path,
                DisplayName = Path.GetFileName(f.Path.Replace('\\', '/')),
                Subtitle = FormatSize(f.Size),
                SizeBytes = f.Size,
            });
        }
        FolderDetailSourceJobId = resp.JobId;
        var snap = _snapshots.FirstOrDefault(s => s.JobId == resp.JobId);
        // The label stays empty when the job is not in the loaded list.
        FolderDetailSourceLabel = snap is null ? "" : $"From the backup of {FormatDate(snap.CompletedAt)}";
        FolderDetailLoading = false;
        Raise(nameof(FolderSelectedSummary));
    }

    public void ApplySnapshotManifestResponse(BackupSnapshotManifestResponse resp)
    {
        // A manifest that arrives while another view is shown is dropped.
        if (IsFolderDetailView) OnManifestForDetail(resp);
    }

    private void SetView(BackupView view)
    {
        _view = view;
        Raise(ViewNames);
    }

    private BackupProtectedFolderVm FolderCard(string path) => new()
    {
        Path = path,
        Name = Path.GetFileName(path.Replace('\\', '/').TrimEnd('/')) is { Length: > 0 } n ? n : path,
        Subtitle = path,
        IconGlyph = "📁",
        IconBackground = Brush("InfoDimBrush"),
        IconForeground = Brush("InfoBrush"),
        IsOk = _snapshots.Count > 0,
        StatusText = _snapshots.Count > 0 ? "Protected" : "Waiting for first backup",
        LastSavedText = _snapshots.Count > 0 ? FormatDate(_snapshots[0].CompletedAt) : "",
    };

    /// <summary>
    /// A missing resource or a missing application gives a transparent brush, never null.
    /// </summary>
    private static IBrush Brush(string key) =>
        Application.Current?.FindResource(key) as IBrush ?? Brushes.Transparent;

    /// <summary>
    /// Uses 1024-based units with one decimal: 1023 gives "1023 B" and 1536 gives "1.5 KB".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
    };

    /// <summary>
    /// Input that does not parse is returned unchanged.
    /// </summary>
    internal static string FormatDate(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToLocalTime().ToString("dd MMM, HH:mm", CultureInfo.InvariantCulture)
            : iso;
}
