/*
 * Fetches a per-agent guard policy over HTTP once at start and then on a fixed delay, and turns
 * the JSON into a settings object with defaults filled in for missing fields. StartAsync launches
 * a background loop and StopAsync cancels and awaits it. Each fetch hashes the parsed response,
 * and the callback runs only when that hash differs from the last one. A disabled policy reaches
 * the callback as null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Guards;

/// <summary>
/// Polls <c>/remote/agents/{id}/guard-config</c> every
/// <see cref="PollInterval"/> (10 minutes)
/// and re-arms the agent's FIM + scoring responder when the
/// policy content changes. The agent stays alive across policy updates —
/// no process restart, no service bounce.
///
/// <para>
/// Coalescing: the poller computes a SHA-256 of the response JSON before
/// considering a new policy meaningful. A 200-OK + identical content is
/// silent — most cycles in steady state hit this fast path.
/// </para>
/// </summary>
public sealed class GuardConfigPoller : IAsyncDisposable
{
    private readonly ApiClient _api;
    private readonly IPlatformLogger _logger;
    /// <summary>
    /// Both accessors are invoked on every fetch, so a changed agent id or bearer token takes
    /// effect on the next poll without rebuilding the poller.
    /// </summary>
    private readonly Func<string> _agentIdAccessor;
    private readonly Func<string> _bearerAccessor;
    private readonly Func<GuardSettings?, Task> _onConfigChanged;
    private readonly HttpClient _http;

    /// <summary>
    /// Starts null, so the first successfully parsed response always counts as a change and reaches
    /// the callback.
    /// </summary>
    private string? _lastConfigHash;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Init-only, but read again for every delay, so the interval set at construction holds for the
    /// whole loop.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMinutes(10);

    public GuardConfigPoller(
        ApiClient api,
        IPlatformLogger logger,
        Func<string> agentIdAccessor,
        Func<string> bearerAccessor,
        Func<GuardSettings?, Task> onConfigChanged,
        HttpClient http)
    {
        _api = api;
        _logger = logger;
        _agentIdAccessor = agentIdAccessor;
        _bearerAccessor = bearerAccessor;
        _onConfigChanged = onConfigChanged;
        _http = http;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // A second StartAsync while running is a no-op; once StopAsync clears the source, the
        // poller can be started again.
        if (_cts is not null) return Task.CompletedTask;
        // Linked, so either the caller's token or StopAsync ends the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        _logger.Info("guard", $"config poller started (interval={PollInterval.TotalMinutes:F1}m)");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        // A token that is already cancelled makes the Task.Run task itself cancelled, which also
        // lands in this catch.
        try { if (_loop is not null) await _loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _cts.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Immediate first fetch — first poll happens at startup so the FIM
        // arms within seconds of agent boot rather than waiting 10 min.
        await FetchOnceAsync(ct).ConfigureAwait(false);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            await FetchOnceAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task FetchOnceAsync(CancellationToken ct)
    {
        // Cancellation of ct is rethrown, and RunAsync does not catch it, so the loop ends. Any other
        // exception is logged at Debug and the next interval tries again.
        try
        {
            // Wire field names are defined by GuardConfigWire.
            var url = $"{_api.BaseUrl}remote/agents/{Uri.EscapeDataString(_agentIdAccessor())}/guard-config";
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
            var token = _bearerAccessor();
            // With an empty or null token the request goes out with no Authorization header at
            // all.
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // A 404 ends the fetch without a log line or a callback, so whatever settings were
            // last applied stay in force.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return;
            if (!resp.IsSuccessStatusCode)
            {
                _logger.Debug("guard", $"config fetch HTTP {(int)resp.StatusCode}");
                return;
            }

            var wire = await resp.Content.ReadFromJsonAsync<GuardConfigWire>(ct).ConfigureAwait(false);
            if (wire is null) return;

            // The hash covers the re-serialized object, not the raw body, so whitespace, key order
            // or unknown JSON fields never count as a policy change.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(wire);
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (hash == _lastConfigHash) return;

            // Recorded before the callback runs, so if the callback throws, the same content will
            // not invoke it again on later polls.
            _lastConfigHash = hash;
            // Each missing field takes a default: a body of just {"enabled":true} gives no roots,
            // two canaries per root, a 60 s window with threshold 50, trip at 100, a 10 min
            // half-life and a 500 ms coalesce window.
            var settings = wire.Enabled ? new GuardSettings
            {
                MonitoredRoots = (IReadOnlyList<string>?)wire.MonitoredRoots ?? Array.Empty<string>(),
                CanaryStateFilePath = string.IsNullOrEmpty(wire.CanaryStateFilePath)
                    ? "/var/db/alrivio/guard/canaries.txt"
                    : wire.CanaryStateFilePath!,
                CanariesPerRoot = wire.CanariesPerRoot ?? 2,
                BulkChangeWindow = TimeSpan.FromSeconds(wire.BulkChangeWindowSeconds ?? 60),
                BulkChangeThreshold = wire.BulkChangeThreshold ?? 50,
                ScoringTripThreshold = wire.ScoringTripThreshold ?? 100,
                ScoringDecayHalfLife = TimeSpan.FromMinutes(wire.ScoringDecayHalfLifeMinutes ?? 10),
                FimCoalesceWindow = TimeSpan.FromMilliseconds(wire.FimCoalesceWindowMs ?? 500),
                CheckEntropy = wire.CheckEntropy ?? true,
                DryRun = wire.DryRun ?? false,
            } : null;

            _logger.Info("guard", settings is null
                ? "config: disabled"
                : $"config: {settings.MonitoredRoots.Count} roots, dryRun={settings.DryRun}, trip={settings.ScoringTripThreshold}");

            // Awaited inside the loop, so the next delay only starts after the callback finishes.
            await _onConfigChanged(settings).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.Debug("guard", $"config fetch threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposal is exactly StopAsync, so disposing a poller that was never started returns at once.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
}

/// <summary>JSON shape of the guard-config response.</summary>
public sealed class GuardConfigWire
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("monitoredRoots")] public List<string>? MonitoredRoots { get; set; }
    [JsonPropertyName("canaryStateFilePath")] public string? CanaryStateFilePath { get; set; }
    [JsonPropertyName("canariesPerRoot")] public int? CanariesPerRoot { get; set; }
    [JsonPropertyName("bulkChangeWindowSeconds")] public int? BulkChangeWindowSeconds { get; set; }
    [JsonPropertyName("bulkChangeThreshold")] public int? BulkChangeThreshold { get; set; }
    [JsonPropertyName("scoringTripThreshold")] public int? ScoringTripThreshold { get; set; }
    [JsonPropertyName("scoringDecayHalfLifeMinutes")] public int? ScoringDecayHalfLifeMinutes { get; set; }
    [JsonPropertyName("fimCoalesceWindowMs")] public int? FimCoalesceWindowMs { get; set; }
    [JsonPropertyName("checkEntropy")] public bool? CheckEntropy { get; set; }
    [JsonPropertyName("dryRun")] public bool? DryRun { get; set; }
}
