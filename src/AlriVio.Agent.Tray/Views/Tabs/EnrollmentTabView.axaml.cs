/*
 * Runs an enrollment screen where the user types a six-character code. The code is shown as
 * XXX-XXX and sent, with an optional server URL, as an enroll request over Program.Pipe. Progress
 * comes back later as ENROLL_STATUS_UPDATE pipe messages. These are posted to the UI thread and
 * turned into status text, a retry state, an optional portal-credentials step, or the Completed
 * event. A 12-second DispatcherTimer reports "no response" if no terminal phase arrives after a
 * send. Input stays disabled until a caller invokes EnableInput, and a separate path launches an
 * elevated uninstall.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;
using AlriVio.Agent.Tray.Services;

namespace AlriVio.Agent.Tray.Views.Tabs
{
    public partial class EnrollmentTabView : UserControl
    {
        private readonly Logger _log = Logger.Instance;
        /// <summary>
        /// Keeps the exact delegate instance added to Program.Pipe.OnMessage, so that same
        /// reference is available for removing it from the event.
        /// </summary>
        private Action<IpcMessage>?  _pipeHandler;
        /// <summary>
        /// Non-null only while a backstop countdown is running, because StopBackstopTimer always
        /// nulls it.
        /// </summary>
        private DispatcherTimer?     _backstopTimer;
        /// <summary>
        /// Set while CodeBox_TextChanged assigns the text itself, so the TextChanged raised by that
        /// assignment returns at once instead of normalizing again.
        /// </summary>
        private bool _suppressTextChanged;
        /// <summary>
        /// True from SubmitEnrollment until an ENROLLED phase or ShowError, so typing, Enter and
        /// clicking cannot start a second request in the meantime.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Set by every phase except REQUEST_SUBMITTED; the backstop tick reads it to decide
        /// whether to report no response.
        /// </summary>
        private bool _terminalStatusReceived;
        /// <summary>
        /// Makes sure the uninstall button is rewired only on the first failure, so the handler is
        /// not added more than once.
        /// </summary>
        private bool _uninstallFailureShown;

        /// <summary>
        /// Raised when the flow ends: the device is already enrolled, or the portal-credentials
        /// step is saved or skipped.
        /// </summary>
        public event EventHandler? Completed;

        public EnrollmentTabView()
        {
            InitializeComponent();
            ApplyI18n();
            CodeBox.TextChanged += CodeBox_TextChanged;
            CodeBox.KeyDown += CodeBox_KeyDown;
            _pipeHandler = OnPipeMessage;
            Program.Pipe.OnMessage += _pipeHandler;

            // Start disabled until status load completes
            ShowLoadingState();
        }

        private void ApplyI18n()
        {
            TitleText.Text          = T.Get("enrollment.title");
            SubtitleText.Text       = T.Get("enrollment.subtitle");
            CodeBox.Watermark       = T.Get("enrollment.code_placeholder");
            ToggleServerUrlBtn.Content = T.Get("enrollment.server_url_toggle");
            ServerUrlBox.Watermark  = T.Get("enrollment.server_url_placeholder");
            ServerUrlLabel.Text     = T.Get("enrollment.server_url_toggle");
            PrimaryButton.Content   = T.Get("enrollment.button_enroll");
            UninstallButton.Content = T.Get("enrollment.uninstall");
            UninstallConfirmTitle.Text = T.Get("enrollment.uninstall_confirm_title");
            UninstallConfirmBody.Text  = T.Get("enrollment.uninstall_confirm_body");
            UninstallCancelButton.Content  = T.Get("enrollment.uninstall_cancel");
            UninstallConfirmButton.Content = T.Get("enrollment.uninstall_confirm");
            PortalCredsTitle.Text   = T.Get("enrollment.status_success");
        }

        private void ShowLoadingState()
        {
            StatusBorder.IsVisible = true;
            StatusText.Text = T.Get("enrollment.loading");
            StatusText.Foreground = (Avalonia.Media.IBrush)Avalonia.Application.Current!.FindResource("TextMuted")!;
            CodeBox.IsEnabled = false;
            PrimaryButton.IsEnabled = false;
        }

        /// <summary>
        /// Re-derives the button state from whatever text is present, for example "AB1-2C3" becomes
        /// "AB12C3", which has length 6 and enables the button unless a submit is in flight.
        /// </summary>
        public void EnableInput()
        {
            StatusBorder.IsVisible = false;
            CodeBox.IsEnabled = true;
            var raw = (CodeBox.Text ?? "").Trim().Replace("-", "");
            PrimaryButton.IsEnabled = raw.Length == 6 && !_submitting;
        }

        private void CodeBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_suppressTextChanged) return;

            // Normalize to ###-### as the user types; suppress re-entrance for the
            // inserted dash so CaretIndex/Text assignment does not loop the handler.
            var text = (CodeBox.Text ?? "").Trim().ToUpperInvariant();
            var raw = text.Replace("-", "");
            if (raw.Length >= 3 && !text.Contains('-'))
            {
                _suppressTextChanged = true;
                var normalized = raw[..3] + "-" + (raw.Length > 3 ? raw[3..] : "");
                CodeBox.Text = normalized;
                CodeBox.CaretIndex = normalized.Length;
                _suppressTextChanged = false;
            }

            // Reaching exactly six characters both enables the button and submits automatically,
            // so the sixth keystroke sends the request without Enter or a click.
            PrimaryButton.IsEnabled = raw.Length == 6 && !_submitting && CodeBox.IsEnabled;

            if (raw.Length == 6 && !_submitting && CodeBox.IsEnabled)
                SubmitEnrollment();
        }

        private void CodeBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter submits only when the dash-free code has six characters. SubmitEnrollment
            // itself ignores the call if a request is already in flight.
            if (e.Key == Key.Enter)
            {
                var raw = (CodeBox.Text ?? "").Trim().Replace("-", "");
                if (raw.Length == 6)
                    SubmitEnrollment();
            }
        }

        private void PrimaryButton_Click(object? sender, RoutedEventArgs e)
        {
            var raw = (CodeBox.Text ?? "").Trim().Replace("-", "");
            if (raw.Length == 6)
                SubmitEnrollment();
        }

        private void ToggleServerUrl_Click(object? sender, RoutedEventArgs e)
        {
            // SubmitEnrollment reads ServerUrlBox only while this panel is visible, so hiding the
            // panel drops any typed URL from the request.
            ServerUrlPanel.IsVisible = !ServerUrlPanel.IsVisible;
        }

        // ------------------------------------------------------------------
        // Enrollment submission
        // ------------------------------------------------------------------

        private void SubmitEnrollment()
        {
            if (_submitting) return;
            var code      = (CodeBox.Text ?? "").Trim().Replace("-", "").ToUpperInvariant();
            // A hidden panel gives null, and a visible but blank or whitespace-only box is also
            // turned into null, so a URL is sent only when one is actually typed.
            var serverUrl = ServerUrlPanel.IsVisible
                ? (ServerUrlBox.Text ?? "").Trim()
                : null;
            if (string.IsNullOrWhiteSpace(serverUrl)) serverUrl = null;

            _submitting = true;
            // Cleared so that a terminal phase from an earlier attempt cannot satisfy the new
            // backstop timer.
            _terminalStatusReceived = false;

            CodeBox.IsEnabled = false;
            PrimaryButton.IsEnabled = false;
            StatusBorder.IsVisible = true;
            StatusText.Text = T.Get("enrollment.status_submitting");
            StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("TextMuted")!;

            // Puts back the Enroll label in case ShowError had changed it to Retry.
            PrimaryButton.Content = T.Get("enrollment.button_enroll");

            // If the pipe is not connected, SendEnrollRequest is not called. Either failure goes
            // straight to ShowError without starting the backstop.
            var sent = Program.Pipe.IsConnected
                     && Program.Pipe.SendEnrollRequest(code, "0.60.21", serverUrl);

            if (!sent)
            {
                ShowError(T.Get("enrollment.error_service_no_response"));
                return;
            }

            // Backstop: if the service accepted but never message back
            StartBackstopTimer();
        }

        private void StartBackstopTimer()
        {
            // Stops any earlier timer first, so at most one countdown is live.
            StopBackstopTimer();
            _backstopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            // The tick stops the timer before doing anything, so it fires once. If only
            // REQUEST_SUBMITTED arrived in those 12 seconds, the error is shown.
            _backstopTimer.Tick += (_, _) =>
            {
                StopBackstopTimer();
                if (!_terminalStatusReceived)
                    ShowError(T.Get("enrollment.error_service_no_response"));
            };
            _backstopTimer.Start();
        }

        private void StopBackstopTimer()
        {
            _backstopTimer?.Stop();
            _backstopTimer = null;
        }

        // ------------------------------------------------------------------
        // Pipe message handler
        // ------------------------------------------------------------------

        private void OnPipeMessage(IpcMessage msg)
        {
            // Other message types and payloads that fail to parse are ignored without changing the
            // UI.
            if (msg.Type != "ENROLL_STATUS_UPDATE") return;

            var payload = msg.GetPayload<EnrollStatusUpdatePayload>();
            if (payload is null) return;

            // The pipe callback can run off the UI thread, so the controls are updated through
            // Dispatcher.UIThread.Post. The catch covers only what ApplyEnrollStatus runs before
            // its first await.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    ApplyEnrollStatus(payload);
                }
                catch (Exception ex)
                {
                    _log.Error($"EnrollmentTabView update failed: {ex.Message}");
                }
            });
        }

        private async void ApplyEnrollStatus(EnrollStatusUpdatePayload payload)
        {
            // Phase strings not listed here are ignored. Every listed phase except
            // REQUEST_SUBMITTED counts as terminal and stops the backstop.
            switch (payload.Phase)
            {
                case "REQUEST_SUBMITTED":
                    StatusText.Text = T.Get("enrollment.status_submitting");
                    StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("TextMuted")!;
                    break;

                case "PENDING_REVIEW":
                    // Pending review disables the code box and hides the button but leaves
                    // _submitting true, so no new request can start unless a later error phase
                    // calls ShowError.
                    _terminalStatusReceived = true;
                    StopBackstopTimer();
                    StatusText.Text = T.Get("enrollment.status_pending_review");
                    StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("SuccessBrush")!;
                    CodeBox.IsEnabled = false;
                    PrimaryButton.IsVisible = false;
                    break;

                case "ENROLLED":
                    _terminalStatusReceived = true;
                    StopBackstopTimer();
                    _submitting = false;
                    StatusText.Text = T.Get("enrollment.status_success");
                    StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("SuccessBrush")!;
                    // A 700 ms pause keeps the success text visible before the code panel is
                    // swapped for the portal-credentials panel.
                    await Task.Delay(700);
                    CodeEntryPanel.IsVisible = false;
                    PrimaryButton.IsVisible = false;
                    UninstallButton.IsVisible = false;
                    PortalCredsPanel.IsVisible = true;
                    PortalUsername.Focus();
                    break;

                case "ALREADY_ENROLLED":
                    _terminalStatusReceived = true;
                    StopBackstopTimer();
                    // Already enrolled skips the credentials step and finishes at once.
                    Completed?.Invoke(this, EventArgs.Empty);
                    break;

                case "REJECTED":
                    _terminalStatusReceived = true;
                    StopBackstopTimer();
                    ShowError(T.Get("enrollment.error_rejected"));
                    break;

                case "EXPIRED":
                    _terminalStatusReceived = true;
                    StopBackstopTimer();
                    ShowError(T.Get("enrollment.error_expired"));
                    break;

                case "ERROR":
                    _terminalStatusReceived = true;
                    StopBackstopTimer();
                    // An empty or whitespace message shows the server-unreachable text. Otherwise
                    // the service's message is placed into the localized generic-error template
                    // with string.Format.
                    var errMsg = string.IsNullOrWhiteSpace(payload.Message)
                        ? T.Get("enrollment.error_server_unreachable")
                        : string.Format(T.Get("enrollment.error_generic"), payload.Message);
                    ShowError(errMsg);
                    break;
            }
        }

        private void ShowError(string message)
        {
            // Clearing _submitting and re-enabling the code box lets the user retry. The button is
            // enabled only if the box still holds six characters.
            _submitting = false;
            StatusBorder.IsVisible = true;
            StatusText.Text = message;
            StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("ErrorBrush")!;
            CodeBox.IsEnabled = true;
            var raw = (CodeBox.Text ?? "").Trim().Replace("-", "");
            PrimaryButton.IsEnabled = raw.Length == 6;
            // Made visible again because PENDING_REVIEW may have hidden it.
            PrimaryButton.IsVisible = true;
            PrimaryButton.Content = T.Get("enrollment.button_retry");
        }

        // ------------------------------------------------------------------
        // Portal creds
        // ------------------------------------------------------------------

        private void PortalSkipButton_Click(object? sender, RoutedEventArgs e)
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private void PortalSaveButton_Click(object? sender, RoutedEventArgs e)
        {
            var username = (PortalUsername.Text ?? "").Trim();
            var password = PortalPassword.Text ?? "";

            // A blank username skips saving, while an empty password is passed through. A save
            // exception is only logged, and Completed is raised in every case.
            if (!string.IsNullOrEmpty(username))
            {
                try
                {
                    CredentialStore.SavePortalCredentials(username, password);
                    _log.Agent("Portal credentials saved during enrollment");
                }
                catch (Exception ex)
                {
                    _log.Error($"Portal creds save failed: {ex.Message}");
                }
            }

            Completed?.Invoke(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Uninstall (pre-enrollment)
        // ------------------------------------------------------------------

        private void UninstallButton_Click(object? sender, RoutedEventArgs e)
        {
            UninstallConfirmOverlay.IsVisible = true;
        }

        private void UninstallCancel_Click(object? sender, RoutedEventArgs e)
        {
            UninstallConfirmOverlay.IsVisible = false;
        }

        private void UninstallConfirm_Click(object? sender, RoutedEventArgs e)
        {
            UninstallConfirmOverlay.IsVisible = false;

            // On a successful launch nothing else happens here, and the overlay stays closed.
            if (!AgentUninstaller.TryLaunchElevatedUninstall(out var failMessage))
            {
                _log.Error($"Uninstall launch failed: {failMessage}");
                ShowUninstallFailure();
            }
        }

        private void ShowUninstallFailure()
        {
            // The failure text is shown on every failed launch, but the button is rewired only the
            // first time.
            StatusBorder.IsVisible = true;
            StatusText.Text = T.Get("enrollment.uninstall_failed");
            StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource("ErrorBrush")!;

            if (_uninstallFailureShown) return;
            _uninstallFailureShown = true;

            UninstallButton.Content = T.Get("enrollment.uninstall_open_settings");
            // Removes the original handler so later clicks no longer open the confirm overlay.
            // Instead they open the ms-settings:appsfeatures URI through the shell, and a launch
            // error is only logged.
            UninstallButton.Click -= UninstallButton_Click;
            UninstallButton.Click += (_, _) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures")
                    {
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex)
                {
                    _log.Error($"Open Installed apps failed: {ex.Message}");
                }
            };
        }
    }
}
