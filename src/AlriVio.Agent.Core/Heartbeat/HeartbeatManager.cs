using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using AlriVio.Agent.Core.Alerts;
using AlriVio.Agent.Core.Http;
using AlriVio.Agent.Core.Models;
using AlriVio.Agent.Platform;

namespace AlriVio.Agent.Core.Heartbeat;

/// <summary>
/// Owns the three concurrent heartbeat loops:
///   light      — every <see cref="LightInterval"/> (30 s by default)
///   full       — every <see cref="FullInterval"/> (5 min by default)
///   inventory  — every <see cref="InventoryInterval"/> (60 min by default)
///
/// Each loop collects its payload independently, then uploads through one
/// shared <see cref="ApiClient"/> instance — the manager serialises sends
/// through a SemaphoreSlim upload gate so only one upload runs at a time.
///
/// Intervals adapt to the server's recommendation: every heartbeat response
/// can carry a policy with light/full/inventory second overrides, which the
/// manager applies to the matching interval.
/// </summary>
public sealed class HeartbeatManager : IAsyncDisposable
{
    public TimeSpan LightInterval { get; private set; } = TimeSpan.FromSeconds(30);
    public TimeSpan FullInterval { get; private set; } = TimeSpan.FromMinutes(5);
    public TimeSpan InventoryInterval { get; private set; } = TimeSpan.FromHours(1);

    private readonly ApiClient _api;
    private readonly IPlatformProvider _platform;
    private readonly IPlatformLogger _logger;
    private readonly string _agentVersion;
    private readonly Func<string> _agentIdAccessor;
    private readonly AlertEvaluator? _alerts;
    private readonly SemaphoreSlim _uploadGate = new(1, 1);

    private CancellationTokenSource? _loopCts;
    private Task? _lightLoop;
    private Task? _fullLoop;
    private Task? _inventoryLoop;

    /// <summary>
    /// Fired once for each pending command carried by a heartbeat response.
    /// The manager does not execute commands itself; subscribers decide how
    /// to handle them.
    /// </summary>
    public event EventHandler<AgentCommand>? CommandReceived;

    public HeartbeatManager(
        ApiClient api,
        IPlatformProvider platform,
        IPlatformLogger logger,
        string agentVersion,
        Func<string> agentIdAccessor,
        AlertEvaluator? alertEvaluator = null)
    {
        _api = api;
        _platform = platform;
        _logger = logger;
        _agentVersion = agentVersion;
        _agentIdAccessor = agentIdAccessor;
        _alerts = alertEvaluator;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // A second start while loops are running is a no-op. StopAsync resets the source to null
        // so starting again works.
        if (_loopCts is not null) return Task.CompletedTask;
        // The source is linked so either the caller's token or StopAsync cancels all three loops.
        _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _loopCts.Token;

        // Intervals are passed as accessors, not values, so a server override applied in
        // ApplyServerDirectives takes effect at the loop's next delay.
        _lightLoop = RunLoopAsync(HeartbeatLevel.Light, () => LightInterval, token);
        _fullLoop = RunLoopAsync(HeartbeatLevel.Full, () => FullInterval, token);
        _inventoryLoop = RunLoopAsync(HeartbeatLevel.Inventory, () => InventoryInterval, token);
        _logger.Info("heartbeat", $"started light={LightInterval.TotalSeconds:F0}s full={FullInterval.TotalMinutes:F1}m inventory={InventoryInterval.TotalHours:F1}h");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_loopCts is null) return;
        _loopCts.Cancel();
        // WhenAll waits for all three loops so none is still using the gate or the client when the
        // source is disposed.
        try { await Task.WhenAll(_lightLoop ?? Task.CompletedTask, _fullLoop ?? Task.CompletedTask, _inventoryLoop ?? Task.CompletedTask).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* loops honoured the cancellation */ }
        _loopCts.Dispose();
        _loopCts = null;
        _lightLoop = _fullLoop = _inventoryLoop = null;
    }

    private async Task RunLoopAsync(HeartbeatLevel level, Func<TimeSpan> intervalAccessor, CancellationToken ct)
    {
        // Stagger the first send so all three loops don't hammer the server in the
        // same instant at boot. Light wins priority quickly; full and inventory
        // wait a bit so a slow inventory collector doesn't delay the first
        // light heartbeat.
        var initialDelayMs = level switch
        {
            HeartbeatLevel.Light     => 500,
            HeartbeatLevel.Full      => 5000,
            HeartbeatLevel.Inventory => 15_000,
            _ => 0,
        };
        try { await Task.Delay(initialDelayMs, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // SendOnceAsync rethrows only the cancellation of ct. That ends this loop as a canceled task,
            // which StopAsync absorbs.
            await SendOnceAsync(level, ct).ConfigureAwait(false);

            // The wait starts after the send completes, so the real period is collection time plus
            // upload time plus the interval.
            try { await Task.Delay(intervalAccessor(), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Builds an envelope of the requested level and POSTs it through the shared
    /// upload gate. Errors are logged but never thrown out of the loop — a single
    /// failed send must not kill the loop.
    /// </summary>
    public async Task SendOnceAsync(HeartbeatLevel level, CancellationToken ct)
    {
        // The envelope is built outside the gate, so collection for different levels can overlap.
        // Only the HTTP upload is serialised.
        var envelope = await BuildEnvelopeAsync(level, ct).ConfigureAwait(false);
        try
        {
            // The wait is inside the outer try, so a canceled wait propagates. Release sits in the
            // inner finally and runs only once the gate was actually acquired.
            await _uploadGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var response = await _api.SendHeartbeatAsync(envelope, ct).ConfigureAwait(false);
                // Directives are applied while the gate is still held, so a slow CommandReceived
                // handler delays every other level's upload.
                ApplyServerDirectives(response);
            }
            finally { _uploadGate.Release(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.Warning("heartbeat", $"level={level} upload failed", ex);
        }
    }

    /// <summary>Expose envelope building for the integration smoke test path.</summary>
    public Task<HeartbeatEnvelope> BuildEnvelopeForTestingAsync(HeartbeatLevel level, CancellationToken ct)
        => BuildEnvelopeAsync(level, ct);

    // ---------------------------- envelope building ----------------------------

    private async Task<HeartbeatEnvelope> BuildEnvelopeAsync(HeartbeatLevel level, CancellationToken ct)
    {
        // CapturedAt uses round-trip "O" format in UTC. Level is sent lowercase, e.g. "light" or
        // "inventory".
        var envelope = new HeartbeatEnvelope
        {
            AgentId = _agentIdAccessor(),
            Level = level.ToString().ToLowerInvariant(),
            CapturedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            AgentVersion = _agentVersion,
        };

        // Light payload always includes the rolling-window metrics aggregate.
        envelope.Metrics = await TryAsync(
            "metrics",
            () => Task.FromResult(MapMetrics(_platform.MetricsSampler.SnapshotWindow())),
            ct).ConfigureAwait(false);

        // Light envelopes carry only metrics. Every other property stays null and is omitted by
        // the serializer's WhenWritingNull setting.
        if (level == HeartbeatLevel.Light) return envelope;

        // Deep payload — security, system info, processes, disks, battery.
        envelope.Security = await TryAsync(
            "security",
            async () => MapSecurity(await _platform.SecurityCollector.CollectAsync(ct).ConfigureAwait(false)),
            ct).ConfigureAwait(false);

        envelope.SystemInfo = await TryAsync(
            "systemInfo",
            async () =>
            {
                var info = await _platform.SystemInfoCollector.CollectAsync(ct).ConfigureAwait(false);
                return MapSystemInfo(info);
            },
            ct).ConfigureAwait(false);

        envelope.TopProcesses = await TryAsync(
            "processes",
            async () => MapProcesses(await _platform.ProcessCollector.CollectTopAsync(15, ct).ConfigureAwait(false)),
            ct).ConfigureAwait(false);

        envelope.Disks = await TryAsync(
            "disks",
            async () => MapDisks(await _platform.DiskHealthCollector.CollectAsync(ct).ConfigureAwait(false)),
            ct).ConfigureAwait(false);

        envelope.Battery = await TryAsync(
            "battery",
            async () =>
            {
                var bat = await _platform.BatteryCollector.CollectAsync(ct).ConfigureAwait(false);
                return bat is null ? null : MapBattery(bat);
            },
            ct).ConfigureAwait(false);

        envelope.Patches = await TryAsync(
            "patches",
            async () => MapPatches(await _platform.PatchEngine.ScanAsync(ct).ConfigureAwait(false)),
            ct).ConfigureAwait(false);

        // Alert evaluation runs on the full and inventory cadences against the
        // data collected above, right before the envelope is sent.
        if (_alerts is not null)
        {
            try
            {
                // Categories whose collection failed arrive here as null, so the evaluator sees
                // whatever subset was gathered.
                var alerts = _alerts.Evaluate(
                    envelope.Metrics,
                    envelope.Security,
                    envelope.Disks,
                    envelope.Battery,
                    null);
                // Alerts stays null when nothing fired, so the field is left out of the JSON
                // instead of being sent as an empty list.
                if (alerts.Count > 0)
                    envelope.Alerts = new List<AlertEvent>(alerts);
            }
            catch (Exception ex)
            {
                _logger.Warning("heartbeat", "alert evaluation failed", ex);
            }
        }

        // Full stops here. Only inventory adds software on top of the full payload.
        if (level == HeartbeatLevel.Full) return envelope;

        // Inventory payload — installed software.
        envelope.Software = await TryAsync(
            "software",
            async () => MapSoftware(await _platform.SoftwareInventory.CollectAsync(ct).ConfigureAwait(false)),
            ct).ConfigureAwait(false);

        return envelope;
    }

    /// <summary>
    /// Cancellation is rethrown so the loop can stop. A not-implemented collector is logged at
    /// Debug as an expected gap. Any other failure is logged as a warning. Both yield null so one
    /// broken category does not lose the rest of the envelope.
    /// </summary>
    private async Task<T?> TryAsync<T>(string category, Func<Task<T?>> body, CancellationToken ct) where T : class
    {
        try { return await body().ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (PlatformNotYetImplementedException nyi)
        {
            _logger.Debug("heartbeat", $"{category} skipped — {nyi.Message}");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Warning("heartbeat", $"{category} collection failed", ex);
            return null;
        }
    }

    private void ApplyServerDirectives(HeartbeatResponse response)
    {
        if (response.Policy is { } p)
        {
            // Heartbeat cadence overrides — accept only when present and at or
            // above a per-level minimum so a misconfigured server can't melt
            // the agent's loop.
            if (p.HeartbeatLightSeconds is { } light && light >= 5)
                LightInterval = TimeSpan.FromSeconds(light);
            if (p.HeartbeatFullSeconds is { } full && full >= 30)
                FullInterval = TimeSpan.FromSeconds(full);
            if (p.HeartbeatInventorySeconds is { } inv && inv >= 300)
                InventoryInterval = TimeSpan.FromSeconds(inv);
        }
        if (response.Commands is { Count: > 0 } commands)
        {
            // Surface pending commands to local subscribers; nothing is
            // executed here.
            foreach (var c in commands)
                CommandReceived?.Invoke(this, c);
        }
    }

    // ---------------------------- platform-DTO → wire-DTO mapping ----------------------------

    private static MetricsPayload MapMetrics(MetricsAggregate agg) => new()
    {
        CpuAvgPct = agg.CpuAvgPct,
        CpuMinPct = agg.CpuMinPct,
        CpuMaxPct = agg.CpuMaxPct,
        CpuTempAvgC = agg.CpuTempAvgC,
        CpuTempMaxC = agg.CpuTempMaxC,
        RamAvgPct = agg.RamAvgPct,
        RamMinPct = agg.RamMinPct,
        RamMaxPct = agg.RamMaxPct,
        RamUsedBytes = agg.RamUsedBytes,
        RamTotalBytes = agg.RamTotalBytes,
        RamSwapBytes = agg.RamSwapBytes,
        DiskUsagePctWorst = agg.DiskUsagePctWorst,
        DiskReadAvgBps = agg.DiskReadAvgBps,
        DiskReadMaxBps = agg.DiskReadMaxBps,
        DiskWriteAvgBps = agg.DiskWriteAvgBps,
        DiskWriteMaxBps = agg.DiskWriteMaxBps,
        NetSentAvgBps = agg.NetSentAvgBps,
        NetSentMaxBps = agg.NetSentMaxBps,
        NetRecvAvgBps = agg.NetRecvAvgBps,
        NetRecvMaxBps = agg.NetRecvMaxBps,
    };

    private static SecuritySnapshot MapSecurity(SecurityState s) => new()
    {
        FirewallEnabled = s.Firewall.Enabled,
        FirewallProduct = s.Firewall.ProductName,
        FirewallStealth = s.Firewall.StealthMode,
        AntivirusInstalled = s.Antivirus.Installed,
        AntivirusEnabled = s.Antivirus.Enabled,
        AntivirusUpToDate = s.Antivirus.UpToDate,
        AntivirusProduct = s.Antivirus.ProductName,
        SignatureAgeDays = s.Antivirus.SignatureAgeDays,
        DiskEncryption = s.Encryption.Enabled,
        GatekeeperEnabled = s.Integrity.GatekeeperEnabled,
        SipEnabled = s.Integrity.SipEnabled,
        RapidSecurityResponse = s.Integrity.RapidSecurityResponseActive,
    };

    private SystemInfoSnapshot MapSystemInfo(SystemInfo info)
    {
        // Also surface the sampler's rolling-window CPU average as the current
        // CPU usage on the Cpu payload.
        var currentCpuPct = _platform.MetricsSampler.SnapshotWindow().CpuAvgPct;

        var payload = new SystemInfoSnapshot
        {
            OsName = info.OsName,
            OsVersion = info.OsVersion,
            UptimeSeconds = (long)info.Uptime.TotalSeconds,
            BootTime = info.BootTimeUtc.ToString("O", CultureInfo.InvariantCulture),
            ActiveUser = info.ActiveUser,
            CpuModel = info.CpuModel,
            CpuCores = info.CpuCores,
            Cpu = new CpuPayload
            {
                Model = info.CpuModel,
                Cores = info.CpuCores,
                UsagePercent = currentCpuPct,
                Sockets = info.CpuSockets,
                PhysicalCores = info.CpuPhysicalCores > 0 ? info.CpuPhysicalCores : info.CpuCores,
                LogicalProcessors = info.CpuLogicalProcessors,
                ClockMhz = info.CpuClockMhz,
            },
            Network = [],
            StorageControllers = [],
        };

        foreach (var iface in info.NetworkInterfaces)
        {
            payload.Network.Add(new NetworkAdapterPayload
            {
                Name = iface.Name,
                Address = iface.IpAddresses.Count > 0 ? iface.IpAddresses[0] : "",
                Mac = iface.MacAddress,
                Gateway = iface.Gateway,
                DhcpEnabled = iface.DhcpEnabled,
                DhcpServer = iface.DhcpServer,
                Subnet = iface.Subnet,
            });
        }

        return payload;
    }

    private static List<ProcessPayload> MapProcesses(IReadOnlyList<ProcessSample> samples)
    {
        var list = new List<ProcessPayload>(samples.Count);
        foreach (var s in samples)
        {
            list.Add(new ProcessPayload
            {
                Pid = s.Pid,
                Name = s.Name,
                Owner = s.Owner,
                RssBytes = s.RssBytes,
                CpuPct = s.CpuPct,
            });
        }
        return list;
    }

    private static List<DiskPayload> MapDisks(IReadOnlyList<DiskHealth> disks)
    {
        var list = new List<DiskPayload>(disks.Count);
        foreach (var d in disks)
        {
            list.Add(new DiskPayload
            {
                DeviceId = d.DeviceId,
                Model = d.Model,
                SizeBytes = d.SizeBytes,
                SmartStatus = d.SmartStatus.ToString(),
                TemperatureC = d.TemperatureC,
            });
        }
        return list;
    }

    private static BatteryPayload MapBattery(BatteryState bat) => new()
    {
        ChargePct = bat.ChargePct,
        HealthPct = bat.HealthPct,
        CycleCount = bat.CycleCount,
        IsCharging = bat.IsCharging,
    };

    private static PatchSummary MapPatches(PatchScanResult scan)
    {
        var critical = 0;
        var pending = new List<PatchEntry>(scan.Available.Count);
        foreach (var p in scan.Available)
        {
            // The critical count includes Important as well as Critical severity.
            if (p.Severity is PatchSeverity.Important or PatchSeverity.Critical) critical++;
            pending.Add(new PatchEntry
            {
                Id = p.Id,
                Title = p.Title,
                Severity = p.Severity.ToString(),
                SizeBytes = p.SizeBytes ?? 0,
                RequiresReboot = p.RequiresReboot,
            });
        }
        return new PatchSummary
        {
            AvailableCount = scan.Available.Count,
            CriticalCount = critical,
            RebootPending = scan.RebootPending,
            LastScanUtc = scan.ScannedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            Pending = pending,
        };
    }

    private static List<SoftwarePayload> MapSoftware(IReadOnlyList<InstalledApp> apps)
    {
        var list = new List<SoftwarePayload>(apps.Count);
        foreach (var a in apps)
        {
            list.Add(new SoftwarePayload
            {
                Name = a.Name,
                Version = a.Version,
                Publisher = a.Publisher,
                Source = a.Source.ToString(),
            });
        }
        return list;
    }

    public async ValueTask DisposeAsync()
    {
        // Loops are stopped before the gate is disposed so no loop can wait on or release a
        // disposed semaphore.
        await StopAsync().ConfigureAwait(false);
        _uploadGate.Dispose();
    }
}
