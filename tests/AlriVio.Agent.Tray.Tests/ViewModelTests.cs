using Xunit;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;
using AlriVio.Agent.Tray.Support;
using AlriVio.Agent.Tray.ViewModels;

namespace AlriVio.Agent.Tray.Tests;

public class ViewModelTests
{
    [Fact]
    public void BackupPanel_applies_progress_and_completion_of_the_backup()
    {
        var vm = new BackupPanelViewModel();
        vm.HandleMessage(IpcMessage.Create("BACKUP_PROGRESS", new BackupProgressPayload
        {
            JobId = "b1", PercentComplete = 42, BytesProcessed = 2048, TotalBytes = 4096, SpeedMbps = 1.5, EtaSeconds = 65,
        }));
        Assert.True(vm.IsRunning);
        Assert.Equal("running", vm.Status);
        Assert.Equal(42, vm.Percent);
        // 2048 and 4096 bytes, shown in KB of 1024 bytes: 2.0 KB and 4.0 KB.
        Assert.Equal("2.0 KB / 4.0 KB", vm.FormattedSize);
        // 65 s is shown as h:mm:ss, 0:01:05.
        Assert.Equal("0:01:05", vm.FormattedEta);

        vm.HandleMessage(IpcMessage.Create("BACKUP_COMPLETED", new BackupCompletedPayload { JobId = "b1", Success = true }));
        Assert.False(vm.IsRunning);
        Assert.Equal("ok", vm.Status);
    }

    [Fact]
    public void BackupPanel_ignores_the_progress_of_a_restore_job()
    {
        var vm = new BackupPanelViewModel();
        // The started message marks r1 as a restore job. Its progress and failure then leave
        // Percent at 0 and Status empty.
        vm.HandleMessage(IpcMessage.Create("BACKUP_STARTED", new { jobId = "r1", jobType = "restore" }));
        vm.HandleMessage(IpcMessage.Create("BACKUP_PROGRESS", new BackupProgressPayload { JobId = "r1", PercentComplete = 50 }));
        vm.HandleMessage(IpcMessage.Create("BACKUP_FAILED", new BackupCompletedPayload { JobId = "r1" }));
        Assert.False(vm.IsRunning);
        Assert.Equal(0, vm.Percent);
        Assert.Equal("", vm.Status);
    }

    [Fact]
    public void BackupPanel_folder_detail_lists_the_folder_files_of_the_newest_backup()
    {
        var vm = new BackupPanelViewModel();
        vm.HandleMessage(IpcMessage.Create("BACKUP_SCHEDULE", new { plans = new[] { new BackupPlanInfo { Name = "Daily", SourcePaths = { @"C:\Users\a\Documents" } } } }));
        // Only "new" has a completion time, and the detail view resolves to it.
        var list = new BackupSnapshotsListResponse { Snapshots = { new() { JobId = "new", CompletedAt = DateTime.UtcNow.ToString("O") }, new() { JobId = "old" } } };
        vm.ApplyFolderBrowseResponse(list);
        vm.OpenFolderDetail(vm.ProtectedFolders[0]);

        Assert.Equal("new", vm.OnSnapshotsListForDetail(list));
        vm.ApplySnapshotManifestResponse(new BackupSnapshotManifestResponse
        {
            JobId = "new",
            Files = { new() { Path = @"C:\Users\a\Documents\cv.docx", Size = 10 }, new() { Path = @"C:\Users\a\Music\song.mp3" } },
        });
        Assert.False(vm.FolderDetailLoading);
        Assert.Equal("new", vm.FolderDetailSourceJobId);
        Assert.Equal("cv.docx", Assert.Single(vm.FolderFiles).DisplayName);
        Assert.Equal("1/30 days", vm.HeatmapStatsText);
        Assert.Equal("Plan: Daily", vm.PrimaryPlanWithLabel);
    }

    [Fact]
    public void Restore_wizard_goes_from_backup_to_files_to_a_restore_request()
    {
        var vm = new RestoreViewModel();
        var asked = new List<string>();
        BackupRestoreRequest? sent = null;
        vm.ManifestRequested = asked.Add;
        vm.RestoreRequested = r => sent = r;

        vm.LoadSnapshotsList(new BackupSnapshotsListResponse { Snapshots = { new() { JobId = "j2" }, new() { JobId = "j1" } } });
        // The first snapshot in the list is the recommended one.
        Assert.True(vm.Snapshots[0].IsRecommended);
        vm.SelectedSnapshot = vm.Snapshots[0];
        vm.RequestManifest();
        Assert.Equal(new[] { "j2" }, asked);

        var manifest = new BackupSnapshotManifestResponse { JobId = "j2", Files = { new() { Path = "/home/u/docs/a.txt", Size = 5 } } };
        // A j1 manifest arrives while j2 is selected. Only j2's file ends up in the request.
        vm.LoadManifest(new BackupSnapshotManifestResponse { JobId = "j1", Files = { new() { Path = "/other.txt" } } });
        vm.LoadManifest(manifest);
        vm.LoadSnapshotFiles(manifest);
        vm.StepNext();
        Assert.True(vm.IsStepFiles);
        var file = Assert.Single(vm.CurrentFolderFiles);
        // The folder label comes from the file's parent directory, "docs".
        Assert.Equal("docs", vm.SelectedFolder?.DisplayLabel);
        vm.ToggleFileSelection(file);

        // Files step to destination step. The next call moves to confirm, and the one after that
        // sends the request.
        vm.StepNext();
        vm.TargetPath = "/tmp/restore";
        vm.StepNext();
        Assert.True(vm.IsStepConfirm);
        Assert.Equal("Restore", vm.NextLabel);
        vm.StepNext();

        Assert.NotNull(sent);
        Assert.Equal("j2", sent.SourceJobId);
        Assert.Equal(new[] { "/home/u/docs/a.txt" }, sent.Paths);
        Assert.Equal("/tmp/restore", sent.TargetPath);
    }

    [Fact]
    public void Restore_wizard_sends_nothing_without_a_destination()
    {
        var vm = new RestoreViewModel();
        var sent = false;
        vm.RestoreRequested = _ => sent = true;
        // A pre-populated wizard opens at the destination step with the given file already
        // selected.
        vm.InitializePrePopulated("j1", "Monday", new[] { @"C:\a.txt" });
        Assert.True(vm.IsStepDestination);
        Assert.Single(vm.SelectedFiles);

        // Nothing is sent without a target path. Choosing restore in place counts as a
        // destination.
        vm.TriggerRestore();
        Assert.False(sent);
        vm.RestoreInPlace = true;
        vm.TriggerRestore();
        Assert.True(sent);
    }

    [Theory]
    [InlineData("new", null, "Request received", "Waiting for a technician")]
    [InlineData("in_progress", "Ana", "Ana is working on it", "Ticket #7")]
    [InlineData("on_hold", null, "On hold", "Ticket #7")]
    [InlineData("resolved", null, "Resolved", "Ticket #7")]
    public void Ticket_card_rows_follow_the_status(string status, string? assignee, string row1, string row2)
    {
        Assert.Equal(row1, StatusTextMapper.Row1(status, assignee));
        // Except for "new", row 2 shows the ticket number, here 7 as "Ticket #7".
        Assert.Equal(row2, StatusTextMapper.Row2(status, 7));
        Assert.Equal("Parts", StatusTextMapper.Row3("on_hold", "Parts"));
    }

    [Fact]
    public void I18n_fills_named_arguments_and_keeps_unknown_keys()
    {
        Assert.Equal("The uninstaller could not be started: denied", T.Get("uninstall.failed", ("error", "denied")));
        // This key uses a positional {0} placeholder, not a named argument.
        Assert.Equal("Enrollment failed: bad code", string.Format(T.Get("enrollment.error_generic"), "bad code"));
        // An unknown key comes back as the key itself.
        Assert.Equal("no.such.key", T.Get("no.such.key"));
    }
}
