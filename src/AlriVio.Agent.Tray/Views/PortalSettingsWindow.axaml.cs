/*
 * Lets the user view and change the portal email and password kept by CredentialStore. The
 * constructor fills the text boxes with any saved credentials. Save checks for an email, stores
 * both values, shows a coloured status line and closes the window a second later. Two classes map
 * JSON objects with camelCase keys to properties.
 */
using System;
using System.Threading.Tasks;
using AlriVio.Agent.Common;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Text.Json.Serialization;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// The JsonPropertyName attributes bind the camelCase JSON keys to these properties, and string
/// fields that are absent stay null.
/// </summary>
public class SupportTakenPayload
{
    [JsonPropertyName("technicianName")]
    public string? TechnicianName { get; set; }
    [JsonPropertyName("ticketId")]
    public string? TicketId { get; set; }
    [JsonPropertyName("ticketSeq")]
    public int TicketSeq { get; set; }
}

public class SupportStatusPayload
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("slaResponseMinutes")]
    public int SlaResponseMinutes { get; set; }
    [JsonPropertyName("takenByName")]
    public string? TakenByName { get; set; }
    [JsonPropertyName("ticketSeq")]
    public int TicketSeq { get; set; }
}

public partial class PortalSettingsWindow : Window
{
    public PortalSettingsWindow()
    {
        InitializeComponent();
        Icon = TrayIconManager.LoadEmbeddedIcon();
        // This must follow InitializeComponent, because it writes into text boxes created there.
        LoadExisting();
    }

    private void LoadExisting()
    {
        var creds = CredentialStore.LoadPortalCredentials();
        if (creds != null)
        {
            TxtUsername.Text = creds.Username;
            TxtPassword.Text = creds.Password;
        }
    }

    private void BtnSave_Click(object? sender, RoutedEventArgs e)
    {
        var username = TxtUsername.Text?.Trim() ?? "";
        var password = TxtPassword.Text ?? "";

        if (string.IsNullOrEmpty(username))
        {
            StatusText.Text = "Email is required";
            StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("ErrorBrush")!;
            StatusText.IsVisible = true;
            return;
        }

        try
        {
            CredentialStore.SavePortalCredentials(username, password);
            StatusText.Text = "Saved";
            StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("SuccessBrush")!;
            StatusText.IsVisible = true;

            // The continuation runs off the UI thread, so Close is posted back to it. The task is
            // not awaited.
            _ = Task.Delay(1000).ContinueWith(_ => Dispatcher.UIThread.Post(() => Close()));
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Save failed: {ex.Message}";
            StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("ErrorBrush")!;
            StatusText.IsVisible = true;
        }
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();
}
