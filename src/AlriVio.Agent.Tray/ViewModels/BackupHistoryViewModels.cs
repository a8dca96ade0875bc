/*
 * Holds the display-ready view models for the backup-history screen and a restore progress dialog.
 * The three row and cell classes are init-only property bags whose strings, glyphs and brushes are
 * resolved before binding, so templates only push values. RestoreProgressViewModel is mutable.
 * Each of its setters stores a backing field and raises PropertyChanged for itself and for the
 * computed text or flag members built from that field, so bound labels refresh without
 * notifications of their own. Localized texts come from T.Get with named placeholders and are
 * rebuilt on every read.
 */
using System.ComponentModel;
using Avalonia.Media;
using AlriVio.Agent.Tray.I18n;

namespace AlriVio.Agent.Tray.ViewModels;

/// <summary>
/// One day in the backup-history calendar grid. The Background brush
/// is pre-resolved on the VM side.
/// </summary>
public sealed class BackupDayCellVm
{
    /// <summary>"yyyy-MM-dd" date of the cell.</summary>
    public string Date { get; init; } = "";
    /// <summary>
    /// Defaults to Transparent, so a cell built without a brush draws no fill.
    /// </summary>
    public IBrush Background { get; init; } = Brushes.Transparent;
    public string Tooltip { get; init; } = "";
}

/// <summary>
/// One row in the Protected folders card.
/// Every text/visibility field the card binds is fully expanded on the
/// VM so the DataTemplate just pushes strings.
/// </summary>
public sealed class BackupProtectedFolderVm
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string IconGlyph { get; init; } = "";
    public IBrush IconBackground { get; init; } = Brushes.Transparent;
    public IBrush IconForeground { get; init; } = Brushes.White;
    /// <summary>
    /// Defaults to true, so a row counts as OK unless the builder sets false explicitly.
    /// </summary>
    public bool IsOk { get; init; } = true;
    public string StatusText { get; init; } = "";
    public string LastSavedText { get; init; } = "";
    /// <summary>
    /// Computed on each read from LastSavedText. It is false for both null and empty, so the
    /// template can hide the line without a separate flag.
    /// </summary>
    public bool HasLastSaved => !string.IsNullOrEmpty(LastSavedText);
}

/// <summary>
/// One row in the "Last saved from this folder" card.</summary>
public sealed class BackupFolderFileVm
{
    public string Path { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>Lower-grey second line under the file name (status / extension).</summary>
    public string Subtitle { get; init; } = "";
    /// <summary>Glyph for the type-coloured icon, pre-resolved here.</summary>
    public string IconGlyph { get; init; } = "";
    /// <summary>Size of the file in bytes.</summary>
    public long SizeBytes { get; init; }
}

/// <summary>
/// Progress state for one restore, fed by assigning Phase and the counter properties. Every
/// displayed string and visibility flag is derived from the private fields rather than stored.
/// </summary>
public sealed class RestoreProgressViewModel : INotifyPropertyChanged
{
    private RestoreProgressPhase _phase;
    public RestoreProgressPhase Phase
    {
        get => _phase;
        set
        {
            // Skips the nine notifications when the phase is unchanged. Most other setters have no
            // such check and notify on every assignment.
            if (_phase == value) return;
            _phase = value;
            OnPropertyChanged(nameof(Phase));
            // These members all read _phase, so they must be notified here. A new phase-derived
            // property needs its own line in this list or its binding will go stale.
            OnPropertyChanged(nameof(IsStarting));
            OnPropertyChanged(nameof(IsInProgress));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(IsTerminal));
            OnPropertyChanged(nameof(HeaderText));
            OnPropertyChanged(nameof(HeaderIcon));
            OnPropertyChanged(nameof(HeaderBrush));
        }
    }

    public bool IsStarting => _phase == RestoreProgressPhase.Starting;
    public bool IsInProgress => _phase == RestoreProgressPhase.InProgress;
    public bool IsCompleted => _phase == RestoreProgressPhase.Completed;
    public bool IsFailed => _phase == RestoreProgressPhase.Failed;
    public bool IsTerminal => _phase == RestoreProgressPhase.Completed || _phase == RestoreProgressPhase.Failed;

    /// <summary>
    /// The default arm yields an empty header for any value outside the four named phases.
    /// </summary>
    public string HeaderText => _phase switch
    {
        RestoreProgressPhase.Starting => T.Get("restore.progress.header.starting"),
        RestoreProgressPhase.InProgress => T.Get("restore.progress.header.in_progress"),
        RestoreProgressPhase.Completed => T.Get("restore.progress.header.completed"),
        RestoreProgressPhase.Failed => T.Get("restore.progress.header.failed"),
        _ => "",
    };

    /// <summary>
    /// Glyph that sits next to the header label. Spinner (⏳) during
    /// in-flight phases, ✓ on success and ✗ on failure keep the
    /// progress dialog readable without relying on colour alone.
    /// </summary>
    public string HeaderIcon => _phase switch
    {
        RestoreProgressPhase.Starting   => "⏳",
        RestoreProgressPhase.InProgress => "⏳",
        RestoreProgressPhase.Completed  => "✓",
        RestoreProgressPhase.Failed     => "✗",
        _                               => "",
    };

    /// <summary>
    /// Resource key for the header text colour. Info during work,
    /// Success/Error at the end.
    /// </summary>
    public string HeaderBrush => _phase switch
    {
        RestoreProgressPhase.Completed => "SuccessBrush",
        RestoreProgressPhase.Failed    => "ErrorBrush",
        _                              => "InfoBrush",
    };

    private int _percent;
    public int Percent
    {
        get => _percent;
        set
        {
            // Clamps before comparing, so 130 becomes 100 and -5 becomes 0. Repeated out-of-range
            // sets then match the stored value and raise nothing.
            var clamped = value < 0 ? 0 : value > 100 ? 100 : value;
            if (_percent == clamped) return;
            _percent = clamped;
            OnPropertyChanged(nameof(Percent));
            OnPropertyChanged(nameof(PercentText));
        }
    }
    /// <summary>
    /// Notified from the Percent setter, because it reads _percent rather than holding its own
    /// field.
    /// </summary>
    public string PercentText => $"{_percent}%";

    private int _filesProcessed;
    public int FilesProcessed
    {
        get => _filesProcessed;
        set { _filesProcessed = value; OnPropertyChanged(nameof(FilesProcessed)); OnPropertyChanged(nameof(FilesText)); }
    }

    private int _totalFiles;
    public int TotalFiles
    {
        get => _totalFiles;
        set { _totalFiles = value; OnPropertyChanged(nameof(TotalFiles)); OnPropertyChanged(nameof(FilesText)); }
    }

    /// <summary>
    /// Fills the "done" and "total" placeholders with plain integer counts.
    /// </summary>
    public string FilesText => T.Get("restore.progress.files",
        ("done", _filesProcessed.ToString()), ("total", _totalFiles.ToString()));

    private long _bytesProcessed;
    public long BytesProcessed
    {
        get => _bytesProcessed;
        set { _bytesProcessed = value; OnPropertyChanged(nameof(BytesProcessed)); OnPropertyChanged(nameof(BytesText)); }
    }

    private long _totalBytes;
    public long TotalBytes
    {
        get => _totalBytes;
        set { _totalBytes = value; OnPropertyChanged(nameof(TotalBytes)); OnPropertyChanged(nameof(BytesText)); }
    }

    /// <summary>
    /// Both sides go through FormatSize, so a negative byte count shows a dash instead of a number.
    /// </summary>
    public string BytesText => T.Get("restore.progress.bytes",
        ("done", FormatSize(_bytesProcessed)), ("total", FormatSize(_totalBytes)));

    private double _speedMbps;
    public double SpeedMbps
    {
        get => _speedMbps;
        set { _speedMbps = value; OnPropertyChanged(nameof(SpeedMbps)); OnPropertyChanged(nameof(SpeedText)); }
    }
    /// <summary>
    /// Uses one decimal place, so 12.345 renders as "12.3 MB/s".
    /// </summary>
    public string SpeedText => $"{_speedMbps:F1} MB/s";

    private int _etaSeconds;
    public int EtaSeconds
    {
        get => _etaSeconds;
        set { _etaSeconds = value; OnPropertyChanged(nameof(EtaSeconds)); OnPropertyChanged(nameof(EtaText)); }
    }
    /// <summary>
    /// Picks the unit by range and truncates with integer division. For example, 0 or less shows
    /// the calculating text, 90 shows 1 minute, and 3725 shows 1 hour with (3725 % 3600) / 60 = 2
    /// minutes.
    /// </summary>
    public string EtaText => _etaSeconds switch
    {
        <= 0 => T.Get("restore.progress.eta.calculating"),
        < 60 => T.Get("restore.progress.eta.seconds", ("s", _etaSeconds.ToString())),
        < 3600 => T.Get("restore.progress.eta.minutes", ("m", (_etaSeconds / 60).ToString())),
        _ => T.Get("restore.progress.eta.hours",
            ("h", (_etaSeconds / 3600).ToString()),
            ("m", ((_etaSeconds % 3600) / 60).ToString())),
    };

    private string _currentFile = "";
    public string CurrentFile
    {
        get => _currentFile;
        // Coerces null to "" so that CurrentFileVisible reads false instead of throwing.
        set { _currentFile = value ?? ""; OnPropertyChanged(nameof(CurrentFile)); OnPropertyChanged(nameof(CurrentFileVisible)); }
    }
    public bool CurrentFileVisible => !string.IsNullOrEmpty(_currentFile);

    private string _outcomeMessage = "";
    public string OutcomeMessage
    {
        get => _outcomeMessage;
        // Coerces null to "", so HasOutcomeMessage is false both after clearing and before any
        // message is set.
        set { _outcomeMessage = value ?? ""; OnPropertyChanged(nameof(OutcomeMessage)); OnPropertyChanged(nameof(HasOutcomeMessage)); }
    }
    public bool HasOutcomeMessage => !string.IsNullOrEmpty(_outcomeMessage);

    private string _targetPath = "";
    /// <summary>
    /// Where the restore is writing files. Empty value hides the line.
    /// </summary>
    public string TargetPath
    {
        get => _targetPath;
        set { _targetPath = value ?? ""; OnPropertyChanged(nameof(TargetPath)); OnPropertyChanged(nameof(HasTargetPath)); }
    }
    public bool HasTargetPath => !string.IsNullOrEmpty(_targetPath);

    private int _autoCloseSeconds;
    /// <summary>
    /// Seconds left on the post-restore auto-close countdown. Zero
    /// hides the footer hint entirely.
    /// </summary>
    public int AutoCloseSeconds
    {
        get => _autoCloseSeconds;
        set { _autoCloseSeconds = value; OnPropertyChanged(nameof(AutoCloseSeconds)); OnPropertyChanged(nameof(AutoCloseText)); OnPropertyChanged(nameof(AutoCloseVisible)); }
    }
    /// <summary>
    /// Visible only when the countdown is positive and the phase is Completed or Failed. A
    /// countdown set mid-restore stays hidden.
    /// </summary>
    public bool AutoCloseVisible => _autoCloseSeconds > 0 && IsTerminal;
    public string AutoCloseText => T.Get("restore.progress.autoclose", ("s", _autoCloseSeconds.ToString()));

    /// <summary>
    /// Uses 1024-based units with one decimal place. For example, 1536 gives "1.5 KB", 5242880
    /// gives "5.0 MB", and anything at or above 1024³ is shown in GB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 0 => "—",
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Every caller passes an explicit nameof, so the CallerMemberName default is never relied on
    /// here.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
