/*
 * Shows the client portal tab and opens the portal in the system browser. The constructor
 * subscribes to pipe messages, and branding calls update the title and the stored user email. The
 * portal address is built from the last known status URL, or from the stored control-plane URL,
 * with "/api/v2" removed. Clicking the button requests a login token over the pipe when an email
 * is known. The reply completes a shared pending request. Any timeout, error or missing token
 * opens the plain portal home instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class PortalTabView : UserControl
{
    private readonly Logger _log = Logger.Instance;
    private string _portalUserEmail = "";
    /// <summary>
    /// Created for each token click and cleared in the finally block, so a reply that arrives when
    /// no request is pending is ignored.
    /// </summary>
    private TaskCompletionSource<PortalTokenResultPayload>? _pendingTokenRequest;

    public PortalTabView()
    {
        InitializeComponent();
        AlriVio.Agent.Tray.I18n.T.Apply(this);
        RefreshPortalUrl();

        // Other message types, replies with no payload, and replies with nothing pending are
        // dropped. TrySetResult makes a duplicate reply a no-op.
        Program.Pipe.OnMessage += msg =>
        {
            if (msg.Type != "PORTAL_TOKEN_RESULT") return;
            var result = msg.GetPayload<PortalTokenResultPayload>();
            if (result is null) return;
            // A local copy is used so the check and the completion act on the same instance, even
            // if the click handler nulls the field in between.
            var tcs = _pendingTokenRequest;
            if (tcs is not null && !tcs.Task.IsCompleted)
                tcs.TrySetResult(result);
        };
    }

    public void ApplyBranding(string? mspName, string? portalUserEmail)
    {
        // A null, empty or whitespace name falls back to the generic provider label.
        var name = string.IsNullOrWhiteSpace(mspName) ? "Your IT Provider" : mspName;
        PortalTitle.Text = name + " · Client Portal";
        _portalUserEmail = portalUserEmail ?? "";
        RefreshPortalUrl();
    }

    public void SetEnrollmentEnabled(bool isEnrolled)
    {
        BtnOpenPortal.IsEnabled = isEnrolled;
    }

    private void RefreshPortalUrl()
    {
        var stored = Program.LastStatus?.ServerUrl ?? CredentialStore.GetControlPlaneUrl();
        var baseUrl = stored.Replace("/api/v2", "").TrimEnd('/');
        try
        {
            // A relative or malformed base throws here, and the catch then shows the raw base plus
            // "/portal".
            var uri = new Uri(baseUrl);
            PortalUrlText.Text = $"{uri.Host}/portal";
        }
        catch
        {
            PortalUrlText.Text = baseUrl + "/portal";
        }
    }

    /// <summary>
    /// async void: every failure after the email check is caught below, so none escapes the event
    /// handler.
    /// </summary>
    private async void BtnOpenPortal_Click(object? sender, RoutedEventArgs e)
    {
        var stored = Program.LastStatus?.ServerUrl ?? CredentialStore.GetControlPlaneUrl();
        var baseUrl = stored.Replace("/api/v2", "").TrimEnd('/');

        // No session yet — open the portal home, it will prompt for login.
        if (string.IsNullOrEmpty(_portalUserEmail))
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo($"{baseUrl}/portal") { UseShellExecute = true });
            return;
        }

        // Request a short-lived token over the IPC pipe; the reply arrives
        // as PORTAL_TOKEN_RESULT.
        BtnOpenPortal.IsEnabled = false;
        try
        {
            _pendingTokenRequest = new TaskCompletionSource<PortalTokenResultPayload>();
            Program.Pipe.Send(IpcMessage.Create("REQUEST_PORTAL_TOKEN", null));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // When the 12-second source cancels, the infinite delay finishes as canceled, so
            // WhenAny returns it as the timeout signal.
            var completed = await Task.WhenAny(_pendingTokenRequest.Task, Task.Delay(Timeout.Infinite, cts.Token));
            if (completed != _pendingTokenRequest.Task)
            {
                _log.Agent("[Portal] token request timed out — falling back to portal home");
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo($"{baseUrl}/portal") { UseShellExecute = true });
                return;
            }

            // This task has already completed, so the await only takes its result.
            var result = await _pendingTokenRequest.Task;

            if (!string.IsNullOrEmpty(result.Token))
            {
                var url = $"{baseUrl}/portal-login?portal_token={result.Token}";
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                _log.Agent($"[Portal] token error={result.Error ?? "UNKNOWN"} — falling back to portal home");
                // Graceful fallback — open the portal home so the user can sign in manually
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo($"{baseUrl}/portal") { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            _log.Agent($"[Portal] open failed: {ex.Message}");
            // Fallback: open the portal home
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo($"{baseUrl}/portal") { UseShellExecute = true });
        }
        finally
        {
            _pendingTokenRequest = null;
            // Runs on every path after the request starts, so the button is always re-enabled.
            Dispatcher.UIThread.Post(() => BtnOpenPortal.IsEnabled = true);
        }
    }
}
