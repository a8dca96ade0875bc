using System.Collections.ObjectModel;

namespace AlriVio.Agent.Tray.ViewModels;

/// <summary>One backup the restore wizard can restore from (a BACKUP_SNAPSHOTS_LIST_RESP entry).</summary>
public sealed class SnapshotVm : NotifyBase
{
    private bool _isSelected;

    public string JobId { get; init; } = "";
    public string Label { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public bool IsAvailable { get; init; } = true;
    /// <summary>The newest backup.</summary>
    public bool IsRecommended { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>A folder of the selected backup, with its subfolders and the files directly in it.</summary>
public sealed class FolderNodeVm
{
    public string DisplayLabel { get; init; } = "";
    public string FullPath { get; init; } = "";
    public ObservableCollection<FolderNodeVm> Children { get; } = new();
    public List<FileEntryVm> Files { get; } = new();
    public int FileCount => Files.Count;
}

/// <summary>A file of the selected backup.</summary>
public sealed class FileEntryVm
{
    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    /// <summary>Display size, e.g. "1.5 MB".</summary>
    public string Size { get; init; } = "";
    public bool IsSelected { get; set; }
}
