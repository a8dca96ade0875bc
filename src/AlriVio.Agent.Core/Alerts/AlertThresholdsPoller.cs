using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Alerts;

/// <summary>
/// Polls the server for per-device alert thresholds so operators can
/// change them in the console UI without redeploying agents. Runs
/// independently of the heartbeat loop (every ~5 minutes) because
/// thresholds rarely change and the network round-trip shouldn't
/// be on the hot path.
///
/// Fails silent: if the request errors or the server returns an
/// unparseable body, the evaluator keeps using its existing (or
/// default) thresholds. Alerting must be best-effort — a missed
/// threshold fetch is never as bad as crashing the agent.
/// </summary>
public sealed class AlertThresholdsPoller : IAsyncDisposable
{
    private readonly ApiClient _api;
    private readonly AlertEvaluator _evaluator;
    private readonly IPlatformLogger _logger;
    private readonly Func<string> _agentIdAccessor;
    private readonly Func<string> _bearerAccessor;
    private readonly HttpClient _http;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// How often to poll the thresholds endpoint. Default 5 minutes —
    /// slower is fine because operators configure this in the console UI;
    /// the next poll after that picks it up.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMinutes(5);

    public AlertThresholdsPoller(
        ApiClient api,
        AlertEvaluator evaluator,
        IPlatformLogger logger,
        Func<string> agentIdAccessor,
        Func<string> bearerAccessor,
        HttpClient http)
    {
        _api = api;
        _evaluator = evaluator;
        _logger = logger;
        _agentIdAccessor = agentIdAccessor;
        _bearerAccessor = bearerAccessor;
        _http = http;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // A second start is ignored while running; StopAsync clears _cts so the poller can be
        // started again.
        if (_cts is not null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        _logger.Info("alerts", $"thresholds poller started (interval={PollInterval.TotalMinutes:F1}m)");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        // The loop ends through cancellation, so an OperationCanceledException is the expected way
        // out here.
        try { if (_loop is not null) await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _cts.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // First fetch is immediate (so the first heartbeat already uses
        // operator-set thresholds). After that, honor PollInterval.
        await FetchOnceAsync(ct).ConfigureAwait(false);

        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            await FetchOnceAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task FetchOnceAsync(CancellationToken ct)
    {
        try
        {
            // Build the GET against the same base URL the ApiClient uses.
            var url = _api.BaseUrl + "remote/agents/" + Uri.EscapeDataString(_agentIdAccessor()) + "/alert-thresholds";
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
            var bearer = _bearerAccessor();
            if (!string.IsNullOrEmpty(bearer))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

            // With ResponseHeadersRead the status can be checked before the body is read;
            // disposing the response releases the unread body.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Server hasn't stored custom thresholds yet — keep defaults.
                return;
            }
            if (!res.IsSuccessStatusCode)
            {
                _logger.Debug("alerts", $"thresholds fetch HTTP {(int)res.StatusCode}");
                return;
            }

            var thresholds = await res.Content.ReadFromJsonAsync<AlertThresholds>(ct).ConfigureAwait(false);
            // A parsed body replaces all six values at once; fields missing from the JSON keep
            // their defaults, and an explicit 0 turns that check off in the evaluator.
            if (thresholds is not null) _evaluator.SetThresholds(thresholds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.Debug("alerts", $"thresholds fetch threw: {ex.Message}");
            // Fail silent — keep evaluator's existing thresholds.
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
