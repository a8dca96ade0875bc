/*
 * Enumerations for restoring a backup: wizard steps, restore modes, progress phases and which
 * backup view is shown.
 */
namespace AlriVio.Agent.Tray.ViewModels
{
    public enum WizardStep
    {
        /// <summary>
        /// Numbering starts at 1, so default(WizardStep) is 0 and matches no named step.
        /// </summary>
        ChooseSnapshot = 1,
        ChooseFiles = 2,
        ChooseDestination = 3,
        Confirm = 4
    }

    public enum RestoreMode
    {
        Guided,
        Expert,
        Ai
    }

    /// <summary>Phase shown on the progress panel.</summary>
    public enum RestoreProgressPhase
    {
        Starting,
        InProgress,
        Completed,
        Failed
    }

    public enum BackupView
    {
        Default,
        Folders,
        FolderDetail
    }
}
