using System.Linq;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.ViewModels;

/// <summary>
/// View-model adapter for <see cref="BackupPlanInfo"/> that exposes the
/// client's backup-plan fields as display-ready strings.
/// </summary>
public sealed class BackupPlanDisplay
{
    /// <summary>
    /// Wraps the plan without copying it, so every property reads the current field values of the
    /// same BackupPlanInfo instance.
    /// </summary>
    private readonly BackupPlanInfo _p;
    public BackupPlanDisplay(BackupPlanInfo p) => _p = p;

    /// <summary>
    /// A blank or whitespace-only name falls back to the generic label, so the header never renders
    /// empty.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(_p.Name) ? "Backup plan" : _p.Name;
    public string ScheduleText => _p.ScheduleText;
    public string BackupWindow => _p.BackupWindow;
    public string EncryptionMode => _p.EncryptionMode;
    /// <summary>
    /// Null rather than empty, so bindings can hide the retention line when there is nothing to
    /// show.
    /// </summary>
    public string? RetentionSummary => string.IsNullOrWhiteSpace(_p.RetentionSummary) ? null : _p.RetentionSummary;

    /// <summary>
    /// Joined list of enabled backup types for the plan, with the
    /// well-known wire codes mapped to the user-facing wording.
    /// </summary>
    public string BackupTypesText
    {
        get
        {
            if (_p.BackupTypes.Count == 0) return "";
            // Unknown codes pass through unchanged, so a newly added type still shows up as its
            // raw wire code.
            var labels = _p.BackupTypes.Select(t => t switch
            {
                "file_folder" => "Files & folders",
                "full_image"  => "Full image",
                "database"    => "Database",
                "nas"         => "NAS",
                _             => t,
            });
            return string.Join(" · ", labels);
        }
    }

    /// <summary>
    /// An empty path list means the folders are chosen server-side, so the card shows the
    /// managed-by-IT text instead of a blank.
    /// </summary>
    public string SourcePathsText => _p.SourcePaths.Count == 0
        ? "Managed by your IT provider"
        : string.Join("\n", _p.SourcePaths);

    public string ExcludePatternsText => _p.ExcludePatterns.Count == 0
        ? ""
        : string.Join(", ", _p.ExcludePatterns);

    /// <summary>
    /// Friendly storage location line: prefers the server-supplied
    /// display string, falls back to the provider, finally to the
    /// generic managed-by-IT text.
    /// </summary>
    public string StorageText =>
        !string.IsNullOrWhiteSpace(_p.StorageLocation) ? _p.StorageLocation!
            : !string.IsNullOrWhiteSpace(_p.StorageProvider) ? _p.StorageProvider!
                : "Managed by your IT provider";
}
