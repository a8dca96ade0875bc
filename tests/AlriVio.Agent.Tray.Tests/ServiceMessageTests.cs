using System.Reflection;
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.ViewModels;
using AlriVio.Agent.Tray.Views;
using AlriVio.Agent.Tray.Views.Tabs;

namespace AlriVio.Agent.Tray.Tests;

public class ServiceMessageTests
{
    /// <summary>A line from the service, handed to the pipe's subscribers as the pipe does.</summary>
    private static void Receive(string line) =>
        ((Action<IpcMessage>)typeof(PipeClient).GetField("OnMessage", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Program.Pipe)!)
            (IpcMessage.Deserialize(line)!);

    [AvaloniaFact]
    public void The_bundle_the_service_made_shows_on_the_bundle_button()
    {
        var tab = new ComputerTabView();
        new Window { Content = tab }.Show();
        Receive("""{"type":"DIAGNOSTICS_READY","payload":{"path":"/usr/share/AlriVio/diagnostics/diag-1.zip"}}""");
        // Flushes the UI updates that the message handler posted to the dispatcher.
        Dispatcher.UIThread.RunJobs();

        var button = NameScope.GetNameScope(tab)!.Find<Button>("BtnBundle")!;
        Assert.Contains(((Panel)button.Content!).Children.OfType<TextBlock>(), t => t.Text == "diag-1.zip");
        Assert.Equal("/usr/share/AlriVio/diagnostics/diag-1.zip", ToolTip.GetTip(button));
    }

    [AvaloniaFact]
    public void Five_active_tickets_show_three_cards_and_a_hint_for_the_other_two()
    {
        // Taken before the sync arrives so the finally block can put the tickets state file back,
        // or delete it if it did not exist.
        var saved = File.Exists(Constants.SupportTicketsStatePath) ? File.ReadAllBytes(Constants.SupportTicketsStatePath) : null;
        try
        {
            var tab = new SupportTabView();
            new Window { Content = tab }.Show();
            var tickets = string.Join(",", Enumerable.Range(1, 5).Select(i => $$$"""{"ticketId":"t{{{i}}}","ticketSeq":{{{i}}},"status":"new"}"""));
            Receive($$$"""{"type":"SUPPORT_TICKETS_SYNC","payload":{"totalActive":5,"tickets":[{{{tickets}}}]}}""");
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(3, tab.FindControl<ItemsControl>("TicketCardsList")!.ItemCount);
            var hint = tab.FindControl<TextBlock>("OverflowLabel")!;
            Assert.True(hint.IsVisible);
            // 5 active tickets minus 3 cards leaves 2 for the hint.
            Assert.Equal("+2 more tickets", hint.Text);
        }
        finally
        {
            if (saved is null) File.Delete(Constants.SupportTicketsStatePath);
            else File.WriteAllBytes(Constants.SupportTicketsStatePath, saved);
        }
    }

    [AvaloniaFact]
    public void The_backup_tab_still_hears_the_service_after_another_tab_was_shown()
    {
        var window = new MainWindow();
        window.Show();
        var tabs = window.FindControl<TabControl>("Tabs")!;
        // Shows Backup, then Privacy, then Backup again, so the backup view is detached once
        // before the message arrives.
        foreach (var item in new[] { "BackupItem", "PrivacyItem", "BackupItem" })
        {
            tabs.SelectedItem = window.FindControl<TabItem>(item);
            Dispatcher.UIThread.RunJobs();
        }
        Receive("""{"type":"BACKUP_SNAPSHOTS_LIST_RESP","payload":{"snapshots":[{"jobId":"job-1","fileCount":3}]}}""");
        Dispatcher.UIThread.RunJobs();

        var vm = (BackupPanelViewModel)window.FindControl<BackupTabView>("BackupTab")!.DataContext!;
        // The snapshot's fileCount of 3 is what this text shows.
        Assert.Equal("3", vm.ProtectedFilesText);
    }
}
