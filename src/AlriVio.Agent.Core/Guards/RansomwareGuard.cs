/*
 * Turns file-change events from a platform file integrity monitor into scored guard events and,
 * when the accumulated score trips, into a response. StartAsync deploys canary files, creates the
 * monitor over the configured roots and subscribes to its Changed event. Each event is handed to
 * HandleAsync on the thread pool, which classifies it, publishes the GuardEvent on the shared bus,
 * adds its score to the ScoringEngine and calls the ResponseEngine when Add reports a trip.
 * StopAsync tears the monitor down, and DisposeAsync also disposes the bus.
 */
namespace AlriVio.Agent.Core.Guards;

using AlriVio.Agent.Platform;

/// <summary>
/// Ransomware guard orchestrator. Wires together:
/// <list type="bullet">
/// <item><see cref="CanaryManager"/> – Tripwire files that are NEVER legitimately
/// modified.</item>
/// <item><see cref="BulkChangeDetector"/> – Detects mass rename/encrypt within
/// a configurable sliding window.</item>
/// <item><see cref="ScoringEngine"/> – Accumulates evidence with decay; fires
/// only when cumulative score reaches threshold.</item>
/// <item><see cref="ResponseEngine"/> – Raises the alarm and kills a suspect PID.</item>
/// </list>
/// <para>
/// The guard is driven by a platform-provided <see cref="IFileIntegrityMonitor"/>.
/// It does NOT scan for malware — antivirus handles that.
/// </para>
/// </summary>
public sealed class RansomwareGuard : IAsyncDisposable
{
    private readonly IPlatformProvider _platform;
    private readonly GuardSettings _settings;
    private readonly IPlatformLogger _logger;
    private readonly CanaryManager _canaries;
    private readonly BulkChangeDetector _bulk;
    private readonly ScoringEngine _scoring;
    private readonly ResponseEngine _response;
    private readonly GuardEventBus _bus = new(capacity: 4096);

    private IFileIntegrityMonitor? _fim;
    /// <summary>
    /// Non-null exactly while started; StartAsync and StopAsync use it as the running flag, so
    /// repeated calls are no-ops.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly RansomNoteDetector _noteDetector = new();

    public RansomwareGuard(IPlatformProvider platform, GuardSettings settings)
    {
        _platform = platform;
        _settings = settings;
        _logger = platform.Logger;
        _canaries = new CanaryManager(settings.CanaryStateFilePath);
        _bulk = new BulkChangeDetector(settings.BulkChangeWindow, settings.BulkChangeThreshold);
        _scoring = new ScoringEngine
        {
            TripThreshold = settings.ScoringTripThreshold,
            DecayHalfLife = settings.ScoringDecayHalfLife,
        };
        _response = new ResponseEngine(_logger, _bus, settings.DryRun);
    }

    /// <summary>
    /// Carries both detection and response events, since ResponseEngine publishes to the same bus.
    /// </summary>
    public GuardEventBus Events => _bus;

    public async Task StartAsync(CancellationToken ct)
    {
        if (_cts is not null) return;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Canaries exist before the monitor is created, so IsCanary already knows their paths when
        // the first event arrives.
        _canaries.Deploy(_settings.MonitoredRoots, _settings.CanariesPerRoot);
        _logger.Info("guard", $"deployed {_canaries.Paths.Count} canaries across {_settings.MonitoredRoots.Count} roots");

        var options = new FimOptions(
            IncludeSubdirectories: true,
            ExtensionFilter: [],
            CoalesceWindow: _settings.FimCoalesceWindow);

        _fim = _platform.FileIntegrityMonitorFactory.Create(_settings.MonitoredRoots, options);

        // Subscribing before the monitor starts means events raised as soon as it runs are
        // handled.
        _fim.Changed += OnFileChanged;
        await _fim.StartAsync(_cts.Token).ConfigureAwait(false);

        _logger.Info("guard", $"started — threshold={_settings.ScoringTripThreshold} " +
            $"decayHalfLife={_settings.ScoringDecayHalfLife.TotalMinutes}m " +
            $"dryRun={_settings.DryRun}");
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Cancelling first signals in-flight handlers; the monitor is then stopped with
        // CancellationToken.None because the guard's own token is already cancelled.
        _cts.Cancel();

        if (_fim is not null)
        {
            _fim.Changed -= OnFileChanged;
            await _fim.StopAsync(CancellationToken.None).ConfigureAwait(false);
            await _fim.DisposeAsync().ConfigureAwait(false);
            _fim = null;
        }

        _cts.Dispose();
        _cts = null;
    }

    private void OnFileChanged(object? sender, FileChangeEvent e)
    {
        // Fire-and-forget, so the monitor's callback thread is never held up by scoring or a
        // response, and handlers for different events may run concurrently and finish in any
        // order.
        _ = Task.Run(() => HandleAsync(e, _cts?.Token ?? CancellationToken.None));
    }

    /// <summary>
    /// Canary and suspicious-name hits return early, while a Modified event can add both
    /// bulk-change and high-entropy evidence. With the default threshold of 100, a canary touch
    /// (80) soon followed by a high-entropy write (30) reaches 110 and trips. Each trip passes no
    /// suspect PID, so the response publishes an alarm but kills nothing.
    /// </summary>
    private async Task HandleAsync(FileChangeEvent e, CancellationToken ct)
    {
        try
        {
            // 1) Canary hit = strongest signal.
            if (_canaries.IsCanary(e.Path))
            {
                var ev = new GuardEvent(e.ObservedAtUtc, GuardEventKind.CanaryTouched, 80,
                    $"canary {System.IO.Path.GetFileName(e.Path)} {e.Kind}", e.Path);
                await _bus.PublishAsync(ev, ct).ConfigureAwait(false);
                if (_scoring.Add(ev.Score))
                    await _response.RespondAsync(ev, null, ct).ConfigureAwait(false);
                return;
            }

            // 2) Suspicious extension drop = strong signal.
            if (_noteDetector.IsSuspiciousName(e.Path) && e.Kind is
                FileChangeKind.Created or FileChangeKind.Renamed)
            {
                var ev = new GuardEvent(e.ObservedAtUtc, GuardEventKind.SuspiciousExtension, 60,
                    $"suspicious file dropped: {System.IO.Path.GetFileName(e.Path)}", e.Path);
                await _bus.PublishAsync(ev, ct).ConfigureAwait(false);
                if (_scoring.Add(ev.Score))
                    await _response.RespondAsync(ev, null, ct).ConfigureAwait(false);
                return;
            }

            // 3) Bulk-change accounting.
            if (e.Kind is FileChangeKind.Modified or FileChangeKind.Renamed or FileChangeKind.Created)
            {
                // Only a non-null result from the detector is published and scored.
                var ev = _bulk.Observe(e.Path, e.ObservedAtUtc);
                if (ev is not null)
                {
                    await _bus.PublishAsync(ev, ct).ConfigureAwait(false);
                    if (_scoring.Add(ev.Score))
                        await _response.RespondAsync(ev, null, ct).ConfigureAwait(false);
                }
            }

            // 4) Optional entropy check — treat as 3rd signal.
            if (e.Kind == FileChangeKind.Modified
                && _settings.CheckEntropy
                && _noteDetector.IsHighEntropy(e.Path))
            {
                // IsHighEntropy is evaluated last, so the file is read only for Modified events
                // and only when CheckEntropy is set.
                var ev = new GuardEvent(e.ObservedAtUtc, GuardEventKind.HighEntropyWrite, 30,
                    $"file rewritten with high-entropy content: {System.IO.Path.GetFileName(e.Path)}", e.Path);
                await _bus.PublishAsync(ev, ct).ConfigureAwait(false);
                if (_scoring.Add(ev.Score))
                    await _response.RespondAsync(ev, null, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, ends here because nothing awaits the Task.Run
            // task.
            _logger.Warning("guard", "handler error", ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the monitor before disposing the bus that handlers publish to.
        await StopAsync().ConfigureAwait(false);
        await _bus.DisposeAsync().ConfigureAwait(false);
    }
}
