using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Update;

/// <summary>
/// Runs the auto-update loop: first check 30 seconds after startup, then repeat on
/// the configured poll interval. Safe to call repeatedly; exits cleanly on cancellation.
/// </summary>
public sealed class AutoUpdatePoller : IAsyncDisposable
{
    private readonly AutoUpdater _updater;
    private readonly IPlatformLogger _logger;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>How often to check for a new manifest once the agent is running (1 h default).</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromHours(1);

    public AutoUpdatePoller(
        ApiClient api,
        IPlatformLogger logger,
        IInstallerLauncher launcher,
        string currentVersion,
        string platformOsType,
        HttpClient http)
    {
        _updater = new AutoUpdater(api, logger, launcher, currentVersion, platformOsType, http);
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct)
    {
        if (_cts is not null)
        {
            return Task.CompletedTask;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token), token);
        _logger.Info("update", $"auto-update poller started (interval={PollInterval.TotalHours:F1}h)");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }

        _cts.Cancel();
        try
        {
            if (_loop is not null)
            {
                await _loop.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // expected
        }

        _cts.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // initial delay so the manifest endpoint is not hit the moment the agent boots
        try { await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var check = await _updater.CheckAsync(ct).ConfigureAwait(false);
                if (check.HasUpdate && check.Manifest is not null)
                {
                    _logger.Info("update", $"new version {check.Manifest.Version} available — applying");
                    var started = await _updater.ApplyAsync(check.Manifest, ct).ConfigureAwait(false);
                    if (started)
                    {
                        _logger.Info("update", "installer launched; daemon will exit and launchd restarts the new build");
                        // Installer detached — the service manager (launchd/SCM/systemd) restarts
                        // this process into the new build. Exiting keeps the file layout clean so the
                        // installer can overwrite binaries without us holding them open.
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning("update", "poll cycle failed", ex);
            }

            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
