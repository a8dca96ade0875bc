/*
 * Declares one asynchronous callback per incoming agent command. Each takes the matching command
 * message type from Alrivio.Agent.V1, whose casing differs from this project's AlriVio namespaces;
 * C# namespaces are case-sensitive, so the two are distinct. Every callback takes a
 * CancellationToken, and all but one return Task<bool>. OnPatchScanAsync and OnPollScriptsAsync
 * receive no command object, and OnBackupListFilesAsync returns a plain Task.
 */
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Typed callbacks invoked for each incoming agent command.
/// </summary>
public interface IAgentCommandCallbacks
{
    Task<bool> OnConfigPushAsync(ConfigPushCommand cmd, CancellationToken ct);

    Task<bool> OnRecordingNotifyAsync(RecordingNotifyCommand cmd, CancellationToken ct);

    Task<bool> OnUpdateAsync(UpdateCommand cmd, CancellationToken ct);

    Task<bool> OnRestartAsync(RestartCommand cmd, CancellationToken ct);

    Task<bool> OnUninstallAsync(UninstallCommand cmd, CancellationToken ct);

    /// <summary>
    /// Takes only the token. No command object is passed here, the same as OnPollScriptsAsync.
    /// </summary>
    Task<bool> OnPatchScanAsync(CancellationToken ct);

    Task<bool> OnPatchInstallAsync(PatchInstallCommand cmd, CancellationToken ct);

    Task<bool> OnPatchApproveAsync(PatchApproveCommand cmd, CancellationToken ct);

    Task<bool> OnPatchCancelAsync(PatchCancelCommand cmd, CancellationToken ct);

    Task<bool> OnPatchUninstallAsync(PatchUninstallCommand cmd, CancellationToken ct);

    Task<bool> OnPatchSetAutoUpdateAsync(PatchSetAutoUpdateCommand cmd, CancellationToken ct);

    Task<bool> OnPollScriptsAsync(CancellationToken ct);

    Task<bool> OnCollectDiagnosticAsync(CollectDiagnosticCommand cmd, CancellationToken ct);

    Task<bool> OnBackupStartAsync(BackupStartCommand cmd, CancellationToken ct);

    Task<bool> OnBackupCancelAsync(BackupCancelCommand cmd, CancellationToken ct);

    Task<bool> OnBackupConfigPushAsync(BackupConfigPushCommand cmd, CancellationToken ct);

    Task<bool> OnBackupRestoreAsync(BackupRestoreCommand cmd, CancellationToken ct);

    Task<bool> OnBackupVerifyAsync(BackupVerifyCommand cmd, CancellationToken ct);

    Task<bool> OnBackupTestStorageAsync(BackupTestStorageCommand cmd, CancellationToken ct);

    Task<bool> OnBackupRestoreDeniedAsync(BackupRestoreDeniedCommand cmd, CancellationToken ct);

    /// <summary>
    /// This is the only member that returns a non-generic Task, so callers get no bool result from
    /// it.
    /// </summary>
    Task OnBackupListFilesAsync(BackupListFilesCommand cmd, CancellationToken ct);

    Task<bool> OnOpenTerminalAsync(OpenTerminalCommand cmd, CancellationToken ct);

    Task<bool> OnTerminalInputAsync(TerminalInputCommand cmd, CancellationToken ct);

    Task<bool> OnTerminalResizeAsync(TerminalResizeCommand cmd, CancellationToken ct);

    Task<bool> OnTerminalCloseAsync(TerminalCloseCommand cmd, CancellationToken ct);

    Task<bool> OnSessionAvailableAsync(SessionAvailableCommand cmd, CancellationToken ct);

    Task<bool> OnSessionTerminateAsync(SessionTerminateCommand cmd, CancellationToken ct);
}
