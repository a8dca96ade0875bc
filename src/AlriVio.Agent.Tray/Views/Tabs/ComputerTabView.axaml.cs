/*
 * Code-behind for the tray's Computer tab: it fills the status, security, updates, backup and
 * guard rows from service status payloads, and shows enrollment state. It reacts to pipe messages
 * for patch reboot prompts, reboot countdowns and finished diagnostics bundles. Button handlers
 * send matching pipe requests back to the service. ApplyStatus and ApplyEnrollmentState are the
 * public entry points, and the view also refreshes enrollment itself when it loads. Pipe events
 * are parsed where they are raised, and only the control changes are posted to the UI thread.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class ComputerTabView : UserControl
{
    // Exposed for the Dashboard's health pulse (pulses while healthy).
    public void SetPulseEnabled(bool enabled)
    {
        // The null check lets callers toggle the pulse even before the named control exists.
        if (StatusPulse != null) StatusPulse.IsVisible = enabled;
    }

    private readonly Logger _log = Logger.Instance;
    /// <summary>
    /// The provider name shown in the footer; it falls back to this default whenever ApplyBranding
    /// receives a blank name.
    /// </summary>
    private string _mspName = "Your IT Provider";

    public ComputerTabView()
    {
        // Named controls only exist after InitializeComponent, so every control access below must
        // follow it.
        InitializeComponent();
        T.Apply(this);

        AgentVersionText.Text = "v0.60.21";
        FooterText.Text = "AlriVio Agent v0.60.21";
        // Reading the machine name can throw, so a dash is shown instead of letting the
        // constructor fail.
        try { MachineText.Text = Environment.MachineName; }
        catch { MachineText.Text = "—"; }

        // The handler stays subscribed for the life of the pipe; each case parses its payload here
        // and posts only the control updates to the UI thread.
        Program.Pipe.OnMessage += msg =>
        {
            switch (msg.Type)
            {
                // Install progress messages are accepted and deliberately produce no change on
                // this tab.
                case "PATCH_INSTALL_STARTED":
                case "PATCH_INSTALL_PROGRESS":
                case "PATCH_INSTALL_COMPLETE":
                    break;
                case "PATCH_REBOOT_PROMPT":
                    var prompt = msg.GetPayload<PatchRebootPromptPayload>();
                    Dispatcher.UIThread.Post(() =>
                    {
                        // The pending-reboot banner is hidden so it does not duplicate the reboot
                        // prompt panel.
                        RebootBanner.IsVisible = false;
                        // Deferral is offered only when the service allows a positive number of
                        // hours, so a missing prompt or DeferMaxHours of 0 disables both defer
                        // buttons, while 4 enables both.
                        var allowDefer = (prompt?.DeferMaxHours ?? 0) > 0;
                        BtnPatchDefer1h.IsEnabled = allowDefer;
                        BtnPatchDefer4h.IsEnabled = allowDefer;
                        PatchRebootPanel.IsVisible = true;
                    });
                    break;
                case "DIAGNOSTICS_READY":
                    // The bundle the Bundle button asked for: its name under the button, its path as the tip.
                    var bundle = msg.GetPayload<Dictionary<string, string>>()?.GetValueOrDefault("path");
                    Dispatcher.UIThread.Post(() =>
                    {
                        // The match needs BtnBundle to hold a panel of exactly two children with a
                        // TextBlock second; any other layout leaves the button unchanged.
                        if (NameScope.GetNameScope(this)?.Find("BtnBundle") is not Button { Content: Panel { Children: [_, TextBlock sub] } } btn) return;
                        sub.Text = Path.GetFileName(bundle);
                        ToolTip.SetTip(btn, bundle);
                    });
                    break;
                case "PATCH_REBOOT_COUNTDOWN":
                    var countdown = msg.GetPayload<PatchRebootCountdownPayload>();
                    Dispatcher.UIThread.Post(() =>
                    {
                        // A payload that fails to parse is ignored rather than blanking the
                        // countdown.
                        if (countdown == null) return;
                        // Zero or negative minutes mean the restart is due, so for example 5 shows
                        // "Automatic restart in 5 minute(s)" and 0 shows "Restarting now...".
                        PatchRebootCountdownText.Text = countdown.RemainingMinutes > 0
                            ? $"Automatic restart in {countdown.RemainingMinutes} minute(s)"
                            : "Restarting now...";
                        PatchRebootCountdownText.IsVisible = true;
                        PatchRebootPanel.IsVisible = true;
                    });
                    break;
            }
        };

        // Enrollment is rechecked on every load, so the badge reflects the current status or
        // credentials file.
        Loaded += (_, _) => RefreshEnrollmentState();
    }

    /// <summary>
    /// Enrolled machines get each row coloured from the payload, which may be null; unenrolled
    /// machines get every row reset to a muted dash, including the guard pill.
    /// </summary>
    public void ApplyStatus(StatusPayload s, bool isEnrolled)
    {
        if (isEnrolled)
        {
            StatusDot.Fill = (IBrush)this.FindResource("SuccessBrush")!;
            StatusPulse.Fill = (IBrush)this.FindResource("SuccessBrush")!;
            StatusText.Text = s?.Paused == true ? "Paused" : "Online";
            // With a null payload the lifted comparison is false, so the uptime text stays empty.
            UptimeText.Text = s?.ServiceUptimeSeconds > 0 ? $"uptime {FormatUptime(s.ServiceUptimeSeconds)}" : "";

            CpuText.Text = s != null ? $"CPU {s.CpuPercent}%" : "";
            RamText.Text = s != null ? $"RAM {s.MemoryPercent}%" : "";
            DiskText.Text = s != null ? $"Disk {s.DiskWorstPercent}%" : "";

            // Same thresholds for all three meters: 95 gives ErrorBrush, 75 WarningBrush and 50
            // TextSecondary; a null payload compares false and stays secondary.
            CpuText.Foreground = (IBrush)this.FindResource(
                s?.CpuPercent >= 90 ? "ErrorBrush" : s?.CpuPercent >= 70 ? "WarningBrush" : "TextSecondary")!;
            RamText.Foreground = (IBrush)this.FindResource(
                s?.MemoryPercent >= 90 ? "ErrorBrush" : s?.MemoryPercent >= 70 ? "WarningBrush" : "TextSecondary")!;
            DiskText.Foreground = (IBrush)this.FindResource(
                s?.DiskWorstPercent >= 90 ? "ErrorBrush" : s?.DiskWorstPercent >= 70 ? "WarningBrush" : "TextSecondary")!;

            // Any status other than "protected" is a warning; the text lists what is off, for
            // example "AV off, FW off", or just "Warning" when nothing is flagged or the payload
            // is null.
            if (s?.SecurityStatus == "protected")
            {
                SecurityVal.Text = !string.IsNullOrEmpty(s.AvProduct) ? s.AvProduct : "Protected";
                SecurityVal.Foreground = (IBrush)this.FindResource("SuccessBrush")!;
            }
            else
            {
                var issues = new System.Collections.Generic.List<string>();
                if (s != null && !s.AvEnabled) issues.Add("AV off");
                if (s != null && !s.FirewallEnabled) issues.Add("FW off");
                SecurityVal.Text = issues.Count > 0
                    ? string.Join(", ", issues)
                    : "Warning";
                SecurityVal.Foreground = (IBrush)this.FindResource("WarningBrush")!;
            }

            int patchCount = s?.PendingPatchCount ?? 0;
            UpdatesVal.Text = patchCount > 0 ? $"{patchCount} available" : "Up to date";
            UpdatesVal.Foreground = (IBrush)this.FindResource(patchCount > 0 ? "WarningBrush" : "SuccessBrush")!;

            // A missing backup status becomes "n/a", which lands in the default arms and shows a
            // dash in TextSecondary.
            var backupStatus = s?.BackupStatus ?? "n/a";
            BackupVal.Text = backupStatus switch
            {
                "ok" when !string.IsNullOrEmpty(s?.LastBackup) => FormatRelative(s.LastBackup),
                "ok" => "OK",
                "running" => "Running",
                "warning" => "Warning",
                "failed" => "Failed",
                _ => "—",
            };
            BackupVal.Foreground = (IBrush)this.FindResource(backupStatus switch
            {
                "ok" or "running" => "SuccessBrush",
                "warning" => "WarningBrush",
                "failed" => "ErrorBrush",
                _ => "TextSecondary",
            })!;

            RemoteVal.Text = "WebRTC";
            RemoteVal.Foreground = (IBrush)this.FindResource("SuccessBrush")!;

            RebootBanner.IsVisible = s?.PendingReboot ?? false;

            // Guard rows are filled only on the enrolled path; the unenrolled branch resets the
            // pill itself.
            ApplyGuardStatus(s);
        }
        else
        {
            StatusDot.Fill = (IBrush)this.FindResource("WarningBrush")!;
            StatusPulse.Fill = (IBrush)this.FindResource("WarningBrush")!;
            StatusText.Text = "Enrollment Required";
            UptimeText.Text = "";
            CpuText.Text = ""; RamText.Text = ""; DiskText.Text = "";
            SecurityVal.Text = "—"; SecurityVal.Foreground = (IBrush)this.FindResource("TextMuted")!;
            UpdatesVal.Text = "—"; UpdatesVal.Foreground = (IBrush)this.FindResource("TextMuted")!;
            BackupVal.Text = "—"; BackupVal.Foreground = (IBrush)this.FindResource("TextMuted")!;
            RemoteVal.Text = "—"; RemoteVal.Foreground = (IBrush)this.FindResource("TextMuted")!;
            RebootBanner.IsVisible = false;

            GuardStatusPillText.Text = "—";
            GuardStatusPill.Background = (IBrush)this.FindResource("BgTertiary")!;
            GuardStatusPill.BorderBrush = (IBrush)this.FindResource("BorderBrush")!;
            GuardStatusPillText.Foreground = (IBrush)this.FindResource("TextMuted")!;
            GuardSubtitle.Text = "Enrollment required";
        }
    }

    /// <summary>
    /// A null payload or unknown guard status falls into the "off" arms of every switch, so the
    /// pill, subtitle and health text stay consistent.
    /// </summary>
    private void ApplyGuardStatus(StatusPayload? s)
    {
        string gs = s?.GuardStatus ?? "off";
        var (pillText, pillBrushKey) = gs switch
        {
            "active" => ("ACTIVE", "SuccessBrush"),
            "learning" => ("LEARNING", "InfoBrush"),
            "degraded" => ("DEGRADED", "WarningBrush"),
            _ => ("OFF", "TextMuted"),
        };

        GuardStatusPillText.Text = pillText;
        GuardStatusPillText.Foreground = (IBrush)this.FindResource(pillBrushKey)!;
        GuardStatusPill.BorderBrush = (IBrush)this.FindResource(pillBrushKey)!;
        GuardStatusPill.Background = (IBrush)this.FindResource(gs switch
        {
            "active" => "SuccessDimBrush",
            "learning" => "InfoDimBrush",
            "degraded" => "WarningDimBrush",
            _ => "BgTertiary",
        })!;

        GuardSubtitle.Text = gs switch
        {
            "active" => "Real-time ransomware protection",
            "learning" => "Monitor-only mode (baseline learning)",
            "degraded" => "One or more components unavailable — contact IT",
            _ => "Protection inactive — managed by your IT provider",
        };

        var activeCheck = (IBrush)this.FindResource("SuccessBrush")!;
        var inactiveCheck = (IBrush)this.FindResource("TextMuted")!;
        // Learning counts as active for the component checks because monitoring still runs, even
        // though the pill shows LEARNING.
        bool active = gs == "active" || gs == "learning";

        CheckBehavior.Text = active ? "✓" : "–";
        CheckCanary.Text = active ? "✓" : "–";
        CheckFolders.Text = active ? "✓" : "–";
        CheckNetwork.Text = active ? "✓" : "–";
        CheckBehavior.Foreground = active ? activeCheck : inactiveCheck;
        CheckCanary.Foreground = active ? activeCheck : inactiveCheck;
        CheckFolders.Foreground = active ? activeCheck : inactiveCheck;
        CheckNetwork.Foreground = active ? activeCheck : inactiveCheck;

        LastThreatText.Text = string.IsNullOrEmpty(s?.GuardLastEvent) ? "never" : FormatRelative(s.GuardLastEvent);
        EngineHealthText.Text = gs switch
        {
            "active" => "All components healthy",
            "learning" => "Learning mode — monitoring only",
            "degraded" => "One or more subsystems unavailable",
            _ => "Protection disabled",
        };
        // Health text reuses the pill's brush so the two always share a colour.
        EngineHealthText.Foreground = (IBrush)this.FindResource(pillBrushKey)!;

        var eventCount = s?.GuardEventsCount ?? 0;
        // The event count replaces the canary message, for example 2 gives "2 security event(s)
        // recorded".
        CanaryStatusText.Text = eventCount > 0 ? $"{eventCount} security event(s) recorded" : "All canary files intact";
    }

    private void BtnToggleGuardDetails_Click(object? sender, RoutedEventArgs e)
    {
        // The label is chosen from the visibility before the toggle, so a hidden panel becomes
        // visible and the button offers to hide it.
        var isVisible = GuardDetailsPanel.IsVisible;
        GuardDetailsPanel.IsVisible = !isVisible;
        BtnToggleGuardDetails.Content = isVisible ? T.Get("sec.show_details") : T.Get("sec.hide_details");
    }

    private void BtnPatchRebootNow_Click(object? sender, RoutedEventArgs e)
    {
        _log.Agent("[Patch] User clicked Restart Now");
        // The panel hides as soon as the request is sent, without waiting for a reply; a later
        // prompt or countdown message shows it again.
        Program.Pipe.Send(IpcMessage.Create("PATCH_REBOOT_NOW"));
        PatchRebootPanel.IsVisible = false;
    }

    private void BtnPatchDefer1h_Click(object? sender, RoutedEventArgs e)
    {
        _log.Agent("[Patch] User deferred reboot by 1h");
        // Both defer buttons send the same message and differ only in DeferHours.
        Program.Pipe.Send(IpcMessage.Create("PATCH_DEFER_REBOOT", new PatchDeferRebootPayload { DeferHours = 1 }));
        PatchRebootPanel.IsVisible = false;
    }

    private void BtnPatchDefer4h_Click(object? sender, RoutedEventArgs e)
    {
        _log.Agent("[Patch] User deferred reboot by 4h");
        Program.Pipe.Send(IpcMessage.Create("PATCH_DEFER_REBOOT", new PatchDeferRebootPayload { DeferHours = 4 }));
        PatchRebootPanel.IsVisible = false;
    }

    public void ApplyBranding(string mspName)
    {
        // Blank or whitespace names reset to the default rather than leaving an empty footer.
        _mspName = string.IsNullOrWhiteSpace(mspName) ? "Your IT Provider" : mspName;
        FooterText.Text = "AlriVio Agent v0.60.21 · Managed by " + _mspName;
    }

    /// <summary>
    /// Re-runs the "Not enrolled" / "Enrolled" gating using the most recent status
    /// payload from the service. Safe to call whenever CredentialStore changes
    /// (e.g. after a reset, or right after a fresh install lands the credentials
    /// file). Called from the Loaded event.
    /// </summary>
    public void RefreshEnrollmentState()
    {
        // The service's latest status takes priority; the credentials file is read only when no
        // status has arrived yet.
        var s = Program.LastStatus;
        if (s != null)
        {
            ApplyEnrollmentState(s.Enrolled, s.AgentId);
            return;
        }
        var creds = AlriVio.Agent.Common.CredentialStore.Load();
        // Without status, enrollment is inferred from the credentials file holding a non-empty
        // agent id.
        ApplyEnrollmentState(creds != null && !string.IsNullOrEmpty(creds.AgentId), creds?.AgentId);
    }

    public void ApplyEnrollmentState(bool enrolled, string? agentId)
    {
        // The status payload may report the agent as enrolled without an id.
        // Fall back to a direct read so the user-facing badge never flickers
        // from a real agent id back to "Enrolling…".
        if (enrolled && string.IsNullOrEmpty(agentId))
            agentId = AlriVio.Agent.Common.CredentialStore.Load()?.AgentId;

        // Three outcomes: a known id enables reset, enrolled without an id shows "Enrolling…", and
        // not enrolled shows "Not enrolled"; reset is enabled only in the first.
        if (enrolled && !string.IsNullOrEmpty(agentId))
        {
            EnrolledText.Text = agentId!;
            EnrolledText.Foreground = (IBrush)this.FindResource("SuccessBrush")!;
            BtnResetEnrollment.IsEnabled = true;
        }
        else if (enrolled)
        {
            EnrolledText.Text = "Enrolling…";
            EnrolledText.Foreground = (IBrush)this.FindResource("WarningBrush")!;
            BtnResetEnrollment.IsEnabled = false;
        }
        else
        {
            EnrolledText.Text = "Not enrolled";
            EnrolledText.Foreground = (IBrush)this.FindResource("WarningBrush")!;
            BtnResetEnrollment.IsEnabled = false;
        }
    }

    private void BtnSysInfo_Click(object? sender, RoutedEventArgs e)
    {
        var win = new SystemInfoWindow();
        win.Show();
        win.Activate();
    }

    private void BtnLogs_Click(object? sender, RoutedEventArgs e)
    {
        // The folder is created first so the shell always opens an existing directory; any launch
        // failure is swallowed.
        Directory.CreateDirectory(Constants.LogDir);
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = Constants.LogDir,
                UseShellExecute = true,
            });
        }
        catch { }
    }

    private void BtnBundle_Click(object? sender, RoutedEventArgs e)
    {
        // The bundle path comes back later as a DIAGNOSTICS_READY message, which the constructor's
        // handler shows under the button.
        Program.Pipe.Send(IpcMessage.Create("GENERATE_DIAGNOSTICS"));
        _log.Agent("Support bundle requested from Computer tab");
    }

    private void BtnResetEnrollment_Click(object? sender, RoutedEventArgs e)
    {
        // A non-admin click sends nothing and only relabels the button to explain why.
        if (!SecurityHelper.IsRunningAsAdmin())
        {
            _log.Agent("Reset Enrollment requires admin — ignoring non-admin click");
            BtnResetEnrollment.Content = "Reset Enrollment (requires admin)";
            return;
        }
        Program.Pipe.Send(IpcMessage.Create("RESET_ENROLLMENT"));
        _log.Agent("Enrollment reset requested from Computer tab");
    }

    /// <summary>
    /// Minutes are dropped once days appear, so 90061 seconds gives "1d 1h" and 3700 seconds gives
    /// "1h 1m".
    /// </summary>
    private static string FormatUptime(long seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        if (t.Days > 0) return $"{t.Days}d {t.Hours}h";
        return $"{t.Hours}h {t.Minutes}m";
    }

    private static string FormatRelative(string isoTimestamp)
    {
        // Unparseable text is returned as given, so the caller still shows something.
        if (!DateTime.TryParse(isoTimestamp, out var dt)) return isoTimestamp;
        // Future timestamps give a negative difference and read "just now"; each unit is
        // truncated, so 90 minutes gives "1h ago" and 30 hours gives "1d ago".
        var diff = DateTime.UtcNow - dt.ToUniversalTime();
        if (diff.TotalSeconds < 60) return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        return $"{(int)diff.TotalDays}d ago";
    }
}
