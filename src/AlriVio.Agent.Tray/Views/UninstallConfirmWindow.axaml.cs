/*
 * Confirmation dialog for uninstalling the agent on this machine. The Uninstall button is enabled
 * only while the typed text passes UninstallConfirm.Matches, and clicking it tries to start an
 * elevated uninstall, closing the window on success or showing the error otherwise.
 */
namespace AlriVio.Agent.Tray.Views;

using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlriVio.Agent.Common.Uninstall;
using AlriVio.Agent.Tray.I18n;
using AlriVio.Agent.Tray.Services;

public partial class UninstallConfirmWindow : Window
{
    public UninstallConfirmWindow()
    {
        InitializeComponent();
        Icon = TrayIconManager.LoadEmbeddedIcon();

        var host = Environment.MachineName;
        HeaderText.Text = T.Get("uninstall.title");
        BodyText.Text = T.Get("uninstall.body", ("host", host));
        PromptText.Text = T.Get("uninstall.prompt");

        ConfirmInput.TextChanged += (_, _) =>
        {
            UninstallButton.IsEnabled = UninstallConfirm.Matches(ConfirmInput.Text);
        };
        CancelButton.Click += (_, _) => Close();
        UninstallButton.Click += OnUninstallClick;
    }

    private void OnUninstallClick(object? sender, RoutedEventArgs e)
    {
        // Disabled first so another click cannot start a second launch before this attempt
        // returns.
        UninstallButton.IsEnabled = false;

        if (AgentUninstaller.TryLaunchElevatedUninstall(out var error))
        {
            Close();
            return;
        }

        ErrorText.Text = T.Get("uninstall.failed", ("error", error ?? ""));
        ErrorText.IsVisible = true;
        // Re-checks the typed text instead of simply re-enabling, so a retry still requires valid
        // confirmation input.
        UninstallButton.IsEnabled = UninstallConfirm.Matches(ConfirmInput.Text);
    }
}
