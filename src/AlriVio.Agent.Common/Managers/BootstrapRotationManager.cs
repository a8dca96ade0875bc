/*
 * Keeps the agent's bootstrap credential from lapsing with a background loop that checks it daily
 * and exchanges it with the control plane when it is close to expiry. The manager holds no
 * identity of its own. It reads the current one through the getter callback and hands the
 * replacement to the save callback. EnsureFreshAsync can also be called directly and shares a
 * one-slot semaphore with the loop, so two rotations never run at once. Start launches the loop,
 * Stop cancels it, and Dispose also releases the token source and the lock.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Bootstrap credential rotation.
///
/// Rotation cadence: check once per day; rotate when the bootstrap is
/// within 30 days of expiry.
///
/// Endpoint flow:
///   1. POST /remote/agents/{id}/bootstrap-rotate (auth: current bootstrap)
///      Response: { bootstrapToken, expiresAt }
///   2. Persist the new BootstrapIdentity through the save callback.
///   3. Emit BootstrapRotated event with the new identity.
///   4. POST /remote/agents/{id}/bootstrap-rotate-confirm (auth: NEW bootstrap)
///      proves the rotated credential is live. A failed confirm is logged
///      and is not fatal.
/// </summary>
public sealed class BootstrapRotationManager : System.IDisposable
{
    /// <summary>
    /// The loop checks immediately on start and then waits this long. After a failed rotation, the
    /// next attempt comes a full day later.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Passed to IsNearExpiry as the lead time that decides whether rotation is due.
    /// </summary>
    private static readonly TimeSpan RotateLeadTime = TimeSpan.FromDays(30);

    private readonly string _controlPlaneUrl;
    private readonly Func<BootstrapIdentity?> _getBootstrap;
    private readonly Func<BootstrapIdentity, Task> _saveBootstrap;
    /// <summary>
    /// When supplied, it is shared across the HttpClient created for each rotation and is not
    /// disposed with it.
    /// </summary>
    private readonly HttpMessageHandler? _httpHandler;
    private readonly SemaphoreSlim _rotateLock = new(1, 1);

    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private bool _disposed;

    /// <summary>Fires after a successful local-persist of the rotated bootstrap.</summary>
    public event Action<BootstrapIdentity>? BootstrapRotated;

    public BootstrapRotationManager(
        string controlPlaneUrl,
        Func<BootstrapIdentity?> getBootstrap,
        Func<BootstrapIdentity, Task> saveBootstrap,
        HttpMessageHandler? httpHandler = null)
    {
        _controlPlaneUrl = controlPlaneUrl.TrimEnd('/');
        _getBootstrap = getBootstrap;
        _saveBootstrap = saveBootstrap;
        _httpHandler = httpHandler;
    }

    public void Start()
    {
        // Start does nothing once a loop task exists, and that includes after Stop has cancelled
        // it.
        if (_loopTask is not null) return;
        _cts = new CancellationTokenSource();
        _loopTask = Task.Run(() => LoopAsync(_cts.Token));
        try { Logger.Instance.Agent("[BootstrapRotation] Rotation manager started"); } catch { }
    }

    public void Stop()
    {
        // Only signals cancellation and does not wait for the loop task to finish.
        try { _cts?.Cancel(); } catch { }
    }

    public async Task EnsureFreshAsync(CancellationToken ct)
    {
        // The wait is taken before the try, so a wait cancelled before it acquires the lock never
        // reaches Release.
        await _rotateLock.WaitAsync(ct);
        try
        {
            var b = _getBootstrap();
            if (b is null) return;        // not enrolled — nothing to rotate
            // A credential not yet near expiry returns without any network call.
            if (!b.IsNearExpiry(RotateLeadTime)) return;
            await RotateAsync(b, ct);
        }
        finally
        {
            _rotateLock.Release();
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await EnsureFreshAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                try { Logger.Instance.Error($"[BootstrapRotation] Tick error: {ex.Message}"); } catch { }
            }

            try { await Task.Delay(TickInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
        try { Logger.Instance.Agent("[BootstrapRotation] Rotation manager stopped"); } catch { }
    }

    private async Task RotateAsync(BootstrapIdentity current, CancellationToken ct)
    {
        // A fresh client with a 30-second timeout is created for each rotation and disposed when
        // the method returns.
        using var http = _httpHandler is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(30) }
            : new HttpClient(_httpHandler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };

        var rotateUrl = $"{_controlPlaneUrl}/remote/agents/{current.AgentId}/bootstrap-rotate";
        using var rotateReq = new HttpRequestMessage(HttpMethod.Post, rotateUrl);
        // The rotate call authenticates with the credential that is about to be replaced.
        rotateReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.BootstrapToken);

        using var rotateRes = await http.SendAsync(rotateReq, ct);
        // A non-success status throws with the status code and the response body, or an empty
        // string if the body can't be read. Nothing is persisted in that case.
        if (!rotateRes.IsSuccessStatusCode)
        {
            string err;
            try { err = await rotateRes.Content.ReadAsStringAsync(ct); } catch { err = ""; }
            throw new InvalidOperationException(
                $"Bootstrap rotate failed HTTP {(int)rotateRes.StatusCode}: {err}");
        }

        var body = await rotateRes.Content.ReadAsStringAsync(ct);
        var payload = JsonSerializer.Deserialize<BootstrapRotateResponse>(body);
        // Validation happens before anything is saved, so a bad response leaves the stored
        // identity untouched.
        if (payload is null || string.IsNullOrEmpty(payload.BootstrapToken))
            throw new InvalidOperationException("Bootstrap rotate returned empty token");

        if (!DateTimeOffset.TryParse(payload.ExpiresAt, out var newExp))
            throw new InvalidOperationException(
                "Bootstrap rotate returned unparseable expiresAt: " + payload.ExpiresAt);

        // Agent and tenant ids are carried over. IssuedAt comes from the local clock, not from the
        // server.
        var newIdentity = new BootstrapIdentity
        {
            AgentId        = current.AgentId,
            TenantId       = current.TenantId,
            BootstrapToken = payload.BootstrapToken,
            IssuedAt       = DateTimeOffset.UtcNow,
            ExpiresAt      = newExp,
        };

        // Persisting comes before the event and the confirm call. If the save throws, neither
        // happens and the exception reaches the caller.
        await _saveBootstrap(newIdentity);

        // Handler exceptions are logged and swallowed, so a faulty subscriber cannot prevent the
        // confirm step.
        try { BootstrapRotated?.Invoke(newIdentity); }
        catch (Exception ex)
        {
            try { Logger.Instance.Error($"[BootstrapRotation] BootstrapRotated handler error: {ex.Message}"); } catch { }
        }

        try { Logger.Instance.Agent($"[BootstrapRotation] Rotated — new expiry {newExp:o}"); } catch { }

        // Confirm — proves the rotated credential is live. Failure is non-fatal:
        // the server retires the old credential at grace_until.
        try
        {
            var confirmUrl = $"{_controlPlaneUrl}/remote/agents/{current.AgentId}/bootstrap-rotate-confirm";
            using var confirmReq = new HttpRequestMessage(HttpMethod.Post, confirmUrl);
            // The confirm call authenticates with the new token, unlike the rotate call.
            confirmReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", payload.BootstrapToken);
            using var confirmRes = await http.SendAsync(confirmReq, ct);
            if (!confirmRes.IsSuccessStatusCode)
            {
                try { Logger.Instance.Warning($"[BootstrapRotation] Confirm HTTP {(int)confirmRes.StatusCode} — server will retire old credential at grace_until"); } catch { }
                return;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            try { Logger.Instance.Warning($"[BootstrapRotation] Confirm failed (non-fatal): {ex.Message}"); } catch { }
        }
    }

    public void Dispose()
    {
        // Repeated calls return early, so the lock and token source are disposed only once.
        if (_disposed) return;
        _disposed = true;
        Stop();
        _cts?.Dispose();
        _rotateLock.Dispose();
    }

    private sealed class BootstrapRotateResponse
    {
        /// <summary>
        /// expiresAt is kept as a raw string so RotateAsync can parse it itself and reject
        /// unparseable values.
        /// </summary>
        [JsonPropertyName("bootstrapToken")] public string BootstrapToken { get; set; } = "";
        [JsonPropertyName("expiresAt")]      public string ExpiresAt      { get; set; } = "";
    }
}
