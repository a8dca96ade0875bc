/*
 * Runs the tray-resident side of the agent: it keeps the process alive with no window, shows a
 * tray icon, and reacts to typed messages arriving on Program.Pipe from the service. Startup sets
 * explicit shutdown, posts a cleanup of stray empty windows, creates the tray icon, repairs the
 * autostart entry, subscribes one message handler, and starts a timed wait that may open the
 * dashboard. The handler hands window work to Dispatcher.UIThread.Post and sends replies back
 * through Program.Pipe.Send. State that spans messages lives on Program (LastStatus,
 * RemoteBadgeEnabled, RemoteSessionActive, ConnectionBadge) and in this class's window fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.Views;

namespace AlriVio.Agent.Tray;

public class App : Avalonia.Application
{
    /// <summary>
    /// Assigned once at startup so the tray icon stays referenced for as long as the application
    /// object lives.
    /// </summary>
    private TrayIcon? _trayIcon;
    /// <summary>
    /// Created lazily by ShowMainWindow and reset to null on Closed, so the next open builds a
    /// fresh window; ActiveSession messages update it only while it exists.
    /// </summary>
    private MainWindow? _mainWindow;
    /// <summary>
    /// Holds at most one overlay, because ApplyRecordingNotify closes the current one before any
    /// replacement is shown.
    /// </summary>
    private RecordingOverlayWindow? _recordingOverlay;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The tray icon, pipe handler, autostart check and first-launch wait are only set up under
        // a classic desktop lifetime.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Tray-only: stay resident with zero windows (TrayIcon keeps the
            // process alive), no main window, no taskbar entry.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Close any phantom empty Window on the UI thread (must be a
            // UI-thread op — Close from another thread is ignored).
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // ToList takes a snapshot, so closing a window does not change the collection
                    // while it is being enumerated.
                    foreach (var w in desktop.Windows.ToList())
                    {
                        // A window is closed only if it is visible, has null Content and a null or
                        // empty Title; failing any one of these tests keeps it.
                        if (w is null) continue;
                        if (!w.IsVisible) continue;
                        if (w.Content is not null) continue;
                        if (!string.IsNullOrEmpty(w.Title)) continue;
                        Logger.Instance.Agent(
                            $"[App] closing phantom empty Window (size={w.Width}x{w.Height})");
                        // A failed Close is swallowed per window so the remaining windows are
                        // still checked.
                        try { w.Close(); } catch { }
                    }
                }
                catch (Exception ex) { Logger.Instance.Error("[App] phantom-window cleanup: " + ex.Message); }
            }, Avalonia.Threading.DispatcherPriority.Background);

            _trayIcon = TrayIconManager.Create();
            // Tray right-click "Open" → same console surface as left-click.
            TrayIconManager.OnOpenDashboard = () => ShowMainWindow();

            EnsureAutostart();

            // A single handler covers every message type; types with no case fall through the
            // switch and are ignored.
            Program.Pipe.OnMessage += msg =>
            {
                switch (msg.Type)
                {
                    // The payload is not read; the tray simply re-reads its state on the UI
                    // thread.
                    case "STATUS_UPDATE":
                        Avalonia.Threading.Dispatcher.UIThread.Post(TrayIconManager.Refresh);
                        break;
                    case "GUARD_CONFIG_UPDATED":
                        Avalonia.Threading.Dispatcher.UIThread.Post(TrayIconManager.Refresh);
                        break;
                    case "TRAY_SHUTDOWN_REQUEST":
                        // Service told us to exit.
                        try { Logger.Instance.Agent("[Tray] Shutdown requested by service — exiting"); } catch { }
                        // The process ends here without the normal Avalonia shutdown, so the break
                        // below is never reached.
                        Environment.Exit(0);
                        break;
                    case "LAUNCH_REMOTE":
                        // The service asks for the remote-session process to run in this user's
                        // session and waits up to 10 s for the answer with the same request id.
                        if (msg.GetPayload<LaunchRemotePayload>() is { } launch)
                        {
                            int launchedPid = 0;
                            // A launch that throws or returns no process leaves the pid at 0,
                            // which is reported as Success = false; the reply is sent whenever the
                            // payload parses, failure included.
                            try { launchedPid = System.Diagnostics.Process.Start(launch.ExePath, launch.Args)?.Id ?? 0; }
                            catch (Exception ex) { Logger.Instance.Error("[Tray] LAUNCH_REMOTE: " + ex.Message); }
                            Program.Pipe.Send(IpcMessage.Create("REMOTE_LAUNCHED", new RemoteLaunchedPayload
                            {
                                RequestId = launch.RequestId, Success = launchedPid > 0, Pid = launchedPid
                            }));
                        }
                        break;
                    case "REMOTE_PROCESS_SPAWNED":
                        // The chat bridge to the spawned process; its window shows on the first
                        // technician message.
                        if (msg.GetPayload<Dictionary<string, System.Text.Json.JsonElement>>()?.GetValueOrDefault("pid")
                            is { ValueKind: System.Text.Json.JsonValueKind.Number } spawnedPid)
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // The chat window is built around the client before Start is
                                // called and is not kept in a field here.
                                var chat = new Chat.ChatPipeClient(spawnedPid.GetInt32());
                                _ = new ChatWindow(chat);
                                chat.Start();
                            });
                        break;
                    // Both guard notices are recognised and deliberately take no action in the
                    // tray.
                    case "GUARD_TAMPER_DETECTED":
                        break;
                    case "GUARD_KILL_NOTIFICATION":
                        break;
                    case IpcMessageTypes.SupportTicketsSync:
                        // The snapshot is saved on the handler's thread before the refresh is
                        // posted.
                        PersistSupportTicketsSnapshot(msg);
                        Avalonia.Threading.Dispatcher.UIThread.Post(TrayIconManager.Refresh);
                        break;
                    case IpcMessageTypes.RecordingNotify:
                        if (msg.GetPayload<RecordingNotifyPayload>() is { } payload)
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyRecordingNotify(payload));
                        break;
                    case IpcMessageTypes.RemoteBadgePolicy:
                        // A missing payload counts as enabled. Disabling closes any open badge on
                        // the UI thread, where the null-conditional re-checks it.
                        Program.RemoteBadgeEnabled = msg.GetPayload<RemoteBadgePolicyPayload>()?.Enabled ?? true;
                        if (!Program.RemoteBadgeEnabled && Program.ConnectionBadge is not null)
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                try { Program.ConnectionBadge?.Close(); } catch { }
                                Program.ConnectionBadge = null;
                            });
                        break;
                    case IpcMessageTypes.ActiveSession:
                        if (msg.GetPayload<ActiveSessionPayload>() is { } p)
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // Ended closes the badge. Otherwise a badge appears only when both
                                // the message and the policy allow it, and an existing badge is
                                // updated through Apply rather than rebuilt. A non-ended message
                                // with ShowBadge false leaves any existing badge as it is.
                                Program.RemoteSessionActive = !p.Ended;
                                _mainWindow?.SetRemoteSessionActive(!p.Ended);
                                if (p.Ended)
                                {
                                    try { Program.ConnectionBadge?.Close(); } catch { }
                                    Program.ConnectionBadge = null;
                                }
                                else if (p.ShowBadge && Program.RemoteBadgeEnabled)
                                {
                                    if (Program.ConnectionBadge is null)
                                    {
                                        var badge = new ConnectionBadgeWindow();
                                        // Closing the session from the badge is forwarded to the
                                        // service as CLOSE_REMOTE_SESSION carrying the session id
                                        // the badge reports.
                                        badge.CloseSessionRequested += sid => Program.Pipe.Send(
                                            IpcMessage.Create("CLOSE_REMOTE_SESSION",
                                                new CloseRemoteSessionPayload { SessionId = sid }));
                                        Program.ConnectionBadge = badge;
                                        badge.Apply(p);
                                        badge.Show();
                                    }
                                    else Program.ConnectionBadge.Apply(p);
                                }
                            });
                        }
                        break;
                    case IpcMessageTypes.GuardSuspend:
                        if (msg.GetPayload<GuardSuspendPayload>() is { } suspend)
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // Every suspend message opens its own window with no
                                // de-duplication; null text fields are shown as empty strings.
                                var win = new GuardSuspendWindow
                                {
                                    Pid = suspend.Pid
                                };
                                win.ProcessName = suspend.ProcessName ?? "";
                                win.ProcessPath = suspend.ProcessPath ?? "";
                                win.Score = suspend.Score;
                                win.TimeoutSec = suspend.TimeoutSec;
                                win.QueuePosition = suspend.QueuePosition ?? "";
                                win.Breakdown = suspend.Breakdown ?? "";
                                win.AffectedFiles = suspend.AffectedFiles ?? "";
                                // The user's choice maps resume = true to GUARD_RESUME and false
                                // to GUARD_KILL, sending only the pid.
                                win.OnDecision = (pid, resume) =>
                                {
                                    var type = resume ? "GUARD_RESUME" : "GUARD_KILL";
                                    Program.Pipe.Send(IpcMessage.Create(type,
                                        new { Pid = pid }));
                                };
                                win.Show();
                                win.Activate();
                            });
                        }
                        break;
                    case IpcMessageTypes.ConsentRequest:
                        if (msg.GetPayload<ConsentRequestPayload>() is { } req)
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                // The decision callback replies CONSENT_RESPONSE with the session
                                // id of this request, which ties the answer to the right session.
                                var consent = new ConsentWindow
                                {
                                    SessionId = req.SessionId,
                                    TechnicianName = req.OperatorName,
                                    SessionType = req.SessionType,
                                    OperatorId = req.OperatorId,
                                    RecordingEnabled = req.RecordingEnabled,
                                    OnDecision = allowed =>
                                    {
                                        Program.Pipe.Send(IpcMessage.Create("CONSENT_RESPONSE",
                                            new ConsentResponsePayload
                                            {
                                                SessionId = req.SessionId,
                                                Allowed = allowed
                                            }));
                                    }
                                };
                                consent.Show();
                            });
                        }
                        break;
                    case IpcMessageTypes.ConsentDismiss:
                        // The dismiss names its session; only that prompt closes, and with no answer:
                        // the service has already decided (or timed out) that session.
                        var dismissed = msg.GetPayload<Dictionary<string, string>>()?.GetValueOrDefault("sessionId");
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // Close whichever consent window is still up so the dialog doesn't linger.
                            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
                                foreach (var w in d.Windows.OfType<ConsentWindow>().Where(w => dismissed is null || w.SessionId == dismissed).ToList())
                                    try { w.OnDecision = null; w.Close(); } catch { }
                        });
                        break;
                }
            };

            // First launch: wait briefly for the first status from the service,
            // then open the dashboard unless the device is already enrolled.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Polls every 250 ms for up to 8 s, about 32 checks. After the deadline the post
                // still runs; with no status, Enrolled is not true and the dashboard opens.
                var deadline = DateTime.UtcNow.AddSeconds(8);
                while (DateTime.UtcNow < deadline && Program.LastStatus is null)
                    await System.Threading.Tasks.Task.Delay(250);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (Program.LastStatus?.Enrolled == true) return; // already set up
                    ShowMainWindow();
                });
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Reuses the existing window when there is one. A visible window is only brought forward; a
    /// hidden one is positioned bottom-right, then shown and activated.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            _mainWindow = new MainWindow();
            _mainWindow.Closed += delegate
            {
                _mainWindow = null;
            };
        }

        if (_mainWindow.IsVisible)
        {
            _mainWindow.Activate();
        }
        else
        {
            _mainWindow.AnchorBottomRight();
            _mainWindow.Show();
            _mainWindow.Activate();
        }
    }

    /// <summary>
    /// Merges the service's ticket list onto the stored snapshot, or onto a new one if none is
    /// stored. Dismissed ids of tickets that are no longer active are pruned: dismissed {A, B} with
    /// active tickets {B, C} leaves {B}. A null payload saves nothing, and errors are logged, not
    /// thrown.
    /// </summary>
    private static void PersistSupportTicketsSnapshot(IpcMessage msg)
    {
        try
        {
            var payload = msg.GetPayload<SupportTicketsSnapshotPayload>();
            if (payload is null) return;

            var snap = CredentialStore.LoadSupportTicketsSnapshot() ?? new SupportTicketsSnapshot();
            snap.Tickets = payload.Tickets;
            snap.TotalActive = payload.TotalActive;
            var activeIds = new HashSet<string>(payload.Tickets.Select(t => t.TicketId));
            snap.DismissedTicketIds.RemoveAll(id => !activeIds.Contains(id));
            CredentialStore.SaveSupportTicketsSnapshot(snap);
        }
        catch (Exception ex)
        {
            Logger.Instance.Error("PersistSupportTicketsSnapshot: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on the UI thread. A notify with Active = false only closes the current overlay; errors
    /// are logged and leave the field as it was at the point of failure.
    /// </summary>
    private void ApplyRecordingNotify(RecordingNotifyPayload payload)
    {
        try
        {
            // Any notify closes an existing overlay; an active one opens a new one for its
            // technician.
            if (_recordingOverlay != null)
            {
                _recordingOverlay.Close();
                _recordingOverlay = null;
            }
            if (payload.Active)
            {
                _recordingOverlay = new RecordingOverlayWindow(payload.TechnicianName);
                _recordingOverlay.Show();
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error("ApplyRecordingNotify: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks the machine-wide Run value named AlriVioAgent and writes the quoted path of the
    /// running executable only when the entry is missing or points to a file that no longer exists.
    /// Any exception, such as lacking write rights under LocalMachine, is swallowed.
    /// </summary>
    private static void EnsureAutostart()
    {
        try
        {
            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            // With no module path there is nothing to register, so the method returns early.
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // A missing Run key is left alone; the key is not created.
            if (key == null) return;
            var existing = key.GetValue("AlriVioAgent") as string;
            // Only correct a MISSING or BROKEN (dead-path) entry; a working
            // entry written by the installer is left as it is.
            var desired = "\"" + exe + "\"";
            // Trim('"') strips the surrounding quotes before the existence check, so a value like
            // "C:\old\agent.exe" whose file was removed is replaced with the current path.
            var needsFix = string.IsNullOrEmpty(existing)
                           || System.IO.File.Exists(existing.Trim('"')) == false;
            if (needsFix) key.SetValue("AlriVioAgent", desired);
        }
        catch { }
    }
}
