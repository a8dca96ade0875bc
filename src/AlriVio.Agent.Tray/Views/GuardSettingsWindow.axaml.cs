/*
 * Shows the guard's saved settings and its last reported status in a window that only displays
 * them. On open, LoadConfig fills the settings fields from GuardConfig.Load() and UpdateStatus
 * fills the status pill from the Program.LastStatus snapshot. Neither method runs again in this
 * code while the window is open.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.Views;

public partial class GuardSettingsWindow : Window
{
    public GuardSettingsWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // Settings are read only after the base open handling has run.
        LoadConfig();
        UpdateStatus();
    }

    private void LoadConfig()
    {
        var cfg = GuardConfig.Load();

        EnabledValue.Text = cfg.Enabled ? "Enabled" : "Disabled";
        EnabledValue.Foreground = (IBrush?)this.FindResource(
            cfg.Enabled ? "SuccessBrush" : "TextMuted");

        LearningValue.Text = cfg.LearningMode ? "On" : "Off";
        LearningValue.Foreground = (IBrush?)this.FindResource(
            cfg.LearningMode ? "InfoBrush" : "TextMuted");

        // Only the date part of the expiry is shown, and the text is cleared when there is no
        // expiry.
        if (cfg.LearningModeExpiry.HasValue)
            LearningExpiryText.Text = $"Learning expires: {cfg.LearningModeExpiry.Value:yyyy-MM-dd}";
        else
            LearningExpiryText.Text = "";

        LowValue.Text  = cfg.ResponseLevelLow;
        MedValue.Text  = cfg.ResponseLevelMed;
        HighValue.Text = cfg.ResponseLevelHigh;
        CritValue.Text = cfg.ResponseLevelCrit;

        // A copy is made so that adding the network entry leaves cfg.MonitoredFolders unchanged.
        // For example, ["C:\Data"] with network drives on shows "C:\Data · Network drives".
        var folders = new List<string>(cfg.MonitoredFolders);
        if (cfg.MonitorNetworkDrives) folders.Add("Network drives");
        FoldersText.Text = folders.Count > 0 ? string.Join(" · ", folders) : "No folders monitored";
    }

    private void UpdateStatus()
    {
        var status = Program.LastStatus;
        // If no status has been received, or it has no guard value, the window shows "off".
        var guard  = status?.GuardStatus ?? "off";

        // Matching is exact and case-sensitive, so "Active" or any other unknown value falls to
        // OFF.
        var (label, borderKey, bgKey) = guard switch
        {
            "active"   => ("ACTIVE",   "SuccessBrush", "SuccessDimBrush"),
            "learning" => ("LEARNING", "InfoBrush",    "InfoDimBrush"),
            "degraded" => ("DEGRADED", "WarningBrush", "WarningDimBrush"),
            _          => ("OFF",      "TextMuted",    "BgTertiary"),
        };

        StatusText.Text        = label;
        StatusText.Foreground  = (IBrush?)this.FindResource(borderKey);
        StatusPill.BorderBrush = (IBrush?)this.FindResource(borderKey);
        StatusPill.Background  = (IBrush?)this.FindResource(bgKey);

        // With no status snapshot the count shows 0.
        CanaryText.Text = $"Events last 5 min: {status?.GuardEventsCount ?? 0}";

        ComponentsText.Text = guard switch
        {
            "active"   => "All components healthy",
            "learning" => "Monitoring only — no actions taken",
            "degraded" => "One or more subsystems unavailable",
            _          => "Protection disabled",
        };
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
