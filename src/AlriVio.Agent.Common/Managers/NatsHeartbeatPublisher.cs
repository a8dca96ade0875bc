/*
 * Publishes an agent's status to NATS at four nested levels of detail, each from its own
 * background loop started by Start and stopped by Dispose. Each loop builds a protobuf event,
 * stamps it through WrapEnvelope with fresh ids and the tenant and agent ids, serializes it and
 * publishes it on a subject of the form tenant.{tenant}.agent.{agent}.event.heartbeat.{tier}. Each
 * richer tier embeds the one below it: a full event holds a light snapshot plus metrics, an
 * extended event holds a full one, and an inventory event holds an extended one. The loops share
 * the NATS connection, the start time and the static CPU sampling state. A failed publish is
 * logged, and the loop waits for its next turn.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Alrivio.Agent.V1;
using NATS.Client.Core;
using System.ServiceProcess;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Per-agent 4-tier heartbeat publisher:
///   • light    (default 30s)  → uptime + WS + sessions
///   • full     (default 5min) → metrics (CPU/RAM/disks)
///   • extended (default 30min) → services + top processes
///   • inventory (default 24h)  → hardware + installed software
///
/// Each tier has its own cadence + jitter so a fleet of agents does not
/// synchronize at T+0.
/// </summary>
public sealed class NatsHeartbeatPublisher : IDisposable
{
    private readonly Logger _log;
    private readonly string _tenantId;
    private readonly string _agentId;
    private readonly NatsConnection _nc;
    /// <summary>
    /// Linked to the token passed to Start, so either the caller's cancellation or Dispose stops
    /// all four loops. It stays null until Start runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The loop tasks are kept so that Dispose can wait on them.
    /// </summary>
    private Task? _lightTask;
    private Task? _fullTask;
    private Task? _extendedTask;
    private Task? _inventoryTask;
    private readonly TimeSpan _lightInterval;
    private readonly TimeSpan _fullInterval;
    private readonly TimeSpan _extendedInterval;
    private readonly TimeSpan _inventoryInterval;
    /// <summary>
    /// Set at construction, so uptime in every event counts from when this publisher was created,
    /// not from machine boot.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.UtcNow;

    /// <summary>
    /// Null intervals take defaults of 30 s, 5 min, 30 min and 24 h. Each interval is later cast to
    /// int milliseconds, so values up to about 24.8 days fit; the 24 h default is 86,400,000 ms.
    /// </summary>
    public NatsHeartbeatPublisher(Logger log, string tenantId, string agentId, NatsConnection nc,
        TimeSpan? lightInterval = null, TimeSpan? fullInterval = null,
        TimeSpan? extendedInterval = null, TimeSpan? inventoryInterval = null)
    {
        _log = log;
        _tenantId = tenantId;
        _agentId = agentId;
        _nc = nc;
        _lightInterval     = lightInterval     ?? TimeSpan.FromSeconds(30);
        _fullInterval      = fullInterval      ?? TimeSpan.FromMinutes(5);
        _extendedInterval  = extendedInterval  ?? TimeSpan.FromMinutes(30);
        _inventoryInterval = inventoryInterval ?? TimeSpan.FromHours(24);
    }

    public void Start(CancellationToken ct)
    {
        // The loops are queued on the thread pool, so Start returns at once. The token is also
        // passed to Task.Run, so a token that is already cancelled keeps a loop from starting.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _lightTask     = Task.Run(() => RunLightLoop(_cts.Token),     _cts.Token);
        _fullTask      = Task.Run(() => RunFullLoop(_cts.Token),      _cts.Token);
        _extendedTask  = Task.Run(() => RunExtendedLoop(_cts.Token),  _cts.Token);
        _inventoryTask = Task.Run(() => RunInventoryLoop(_cts.Token), _cts.Token);
        _log.Agent($"[NATS-HB] Started 4 loops (light={_lightInterval}, full={_fullInterval}, extended={_extendedInterval}, inventory={_inventoryInterval})");
    }

    // ── Loops ────────────────────────────────────────────────────

    private async Task RunLightLoop(CancellationToken ct)
    {
        // The light tier publishes at once and then waits. Cancellation ends the loop; any other
        // exception is logged, and the loop still sleeps and tries again. The wait is computed by
        // HeartbeatJitter from the agent id, the interval in ms, a cycle counter that grows on
        // each pass and the tier name, rather than being the bare interval.
        var cycle = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PublishLightAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.Error($"[NATS-HB] light publish error: {ex.Message}"); }
            var delay = HeartbeatJitter.ComputeDelayMs(_agentId, (int)_lightInterval.TotalMilliseconds, cycle++, "light");
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Same loop shape as the light tier, preceded by a 2 s wait. The extended and inventory loops
    /// wait 5 s and 10 s, so on start the four tiers first fire at roughly 0, 2, 5 and 10 s. A
    /// cancellation during that first wait returns without publishing.
    /// </summary>
    private async Task RunFullLoop(CancellationToken ct)
    {
        // First beat slightly delayed so we don't stampede on agent boot.
        try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch { return; }

        var cycle = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PublishFullAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.Error($"[NATS-HB] full publish error: {ex.Message}"); }
            var delay = HeartbeatJitter.ComputeDelayMs(_agentId, (int)_fullInterval.TotalMilliseconds, cycle++, "full");
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunExtendedLoop(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); } catch { return; }

        var cycle = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PublishExtendedAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.Error($"[NATS-HB] extended publish error: {ex.Message}"); }
            var delay = HeartbeatJitter.ComputeDelayMs(_agentId, (int)_extendedInterval.TotalMilliseconds, cycle++, "extended");
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunInventoryLoop(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); } catch { return; }

        var cycle = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PublishInventoryAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.Error($"[NATS-HB] inventory publish error: {ex.Message}"); }
            var delay = HeartbeatJitter.ComputeDelayMs(_agentId, (int)_inventoryInterval.TotalMilliseconds, cycle++, "inventory");
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // ── Snapshot builders ────────────────────────────────────────

    private HeartbeatLightEvent BuildLight()
    {
        // Takes the difference from _startedAt in seconds, floors it at 0 in case the clock moved
        // back, then truncates it to uint; for example, 95.7 s gives 95.
        var uptime = (uint)Math.Max(0, (DateTime.UtcNow - _startedAt).TotalSeconds);
        return new HeartbeatLightEvent { UptimeS = uptime, WsConnected = false, ActiveSessions = 0 };
    }

    private SystemMetrics BuildSystemMetrics()
    {
        // Memory comes from SystemMemoryProbe as a (used, total) pair. CPU comes from
        // GetCurrentCpuPct, whose sampling state is shared with the other tiers.
        var (used, total) = SystemMemoryProbe.Read();
        var metrics = new SystemMetrics
        {
            CpuPct = (float)GetCurrentCpuPct(),
            RamUsedBytes = used,
            RamTotalBytes = total,
            SampledAt = Timestamp.FromDateTime(DateTime.UtcNow)
        };
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Only ready fixed drives count, so removable, network and optical drives and
                // empty slots are left out.
                if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                // Used space is the total minus the space available to this process's user, so
                // space held back by quotas counts as used; for example, 500 GB total with 120 GB
                // available gives 380 GB. If enumeration throws partway through, the drives
                // already added stay in the list.
                metrics.Disks.Add(new DiskUsage
                {
                    Mount = d.Name,
                    UsedBytes = (ulong)(d.TotalSize - d.AvailableFreeSpace),
                    TotalBytes = (ulong)d.TotalSize,
                    FsType = d.DriveFormat ?? ""
                });
            }
        }
        catch { }
        return metrics;
    }

    /// <summary>
    /// Each call builds a fresh snapshot, wraps and serializes it, then publishes. A publish
    /// failure propagates to the loop, which logs it.
    /// </summary>
    private async Task PublishLightAsync(CancellationToken ct)
    {
        var light = BuildLight();
        var env = WrapEnvelope(new AgentEvent { HeartbeatLight = light });
        var data = env.ToByteArray();
        await _nc.PublishAsync($"tenant.{_tenantId}.agent.{_agentId}.event.heartbeat.light", data,
            cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task PublishFullAsync(CancellationToken ct)
    {
        // The full event carries its own light snapshot, so a consumer of only this subject still
        // gets uptime.
        var full = new HeartbeatFullEvent
        {
            Light = BuildLight(),
            Metrics = BuildSystemMetrics()
        };
        var env = WrapEnvelope(new AgentEvent { HeartbeatFull = full });
        var data = env.ToByteArray();
        await _nc.PublishAsync($"tenant.{_tenantId}.agent.{_agentId}.event.heartbeat.full", data,
            cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task PublishExtendedAsync(CancellationToken ct)
    {
        // Light and metrics are sampled again here rather than reused from the full loop.
        var full = new HeartbeatFullEvent { Light = BuildLight(), Metrics = BuildSystemMetrics() };
        var extended = new HeartbeatExtendedEvent { Full = full };

        // Windows services — first 50 as enumerated.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            try
            {
                // Services are taken in the order GetServices returns them and cut at 50. If the
                // whole listing fails, Services stays empty and the event is still published.
                var sc = ServiceController.GetServices();
                foreach (var s in sc.Take(50))
                {
                    string startType;
                    // Reading StartType can throw for an individual service; that service then
                    // goes out with an empty startup type instead of aborting the list.
                    try { startType = MapStartupType(s.StartType); } catch { startType = ""; }
                    // Status is the enum name lowercased, so Running becomes running. Null names
                    // become empty strings.
                    extended.Services.Add(new ServiceState
                    {
                        Name = s.ServiceName ?? "",
                        DisplayName = s.DisplayName ?? "",
                        Status = s.Status.ToString().ToLowerInvariant(),
                        StartupType = startType
                    });
                }
            }
            catch { }
        }

        // Top processes.
        try
        {
            // Takes the top 10 processes by the collector's own ranking. A collector failure is
            // logged, and the event goes out without processes.
            var top = Collectors.ProcessCollector.CollectTopProcesses(10);
            foreach (var p in top)
            {
                // Pid, CPU and RAM are narrowed to the proto's uint, float and ulong fields.
                extended.TopProcesses.Add(new ProcessTop
                {
                    Pid = (uint)p.Pid,
                    Name = p.Name,
                    CpuPct = (float)p.CpuPct,
                    RamBytes = (ulong)p.RamBytes
                });
            }
        }
        catch (Exception ex) { _log.Error($"[NATS-HB] process collect failed: {ex.Message}"); }

        var env = WrapEnvelope(new AgentEvent { HeartbeatExtended = extended });
        var data = env.ToByteArray();
        await _nc.PublishAsync($"tenant.{_tenantId}.agent.{_agentId}.event.heartbeat.extended", data,
            cancellationToken: ct).ConfigureAwait(false);
        _log.Agent($"[NATS-HB] extended published (services={extended.Services.Count}, processes={extended.TopProcesses.Count})");
    }

    private async Task PublishInventoryAsync(CancellationToken ct)
    {
        // Inventory nests extended, which nests full and light. At this tier the extended layer
        // carries only the fresh full snapshot; its services and processes stay empty.
        var full = new HeartbeatFullEvent { Light = BuildLight(), Metrics = BuildSystemMetrics() };
        var ext = new HeartbeatExtendedEvent { Full = full };
        var inventory = new HeartbeatInventoryEvent { Extended = ext };

        // Hardware snapshot — CPU + RAM + BIOS + motherboard + NICs + disks.
        var deviceProfile = AlriVio.Agent.Common.Collectors.DeviceProfileCollector.Collect();
        // Only the total is kept; used memory is already in the nested metrics.
        var (_, ramTotal) = SystemMemoryProbe.Read();
        var hw = new HardwareInfo
        {
            CpuModel = deviceProfile.CpuModel ?? "",
            CpuCores = (uint)Environment.ProcessorCount,
            CpuThreads = (uint)Environment.ProcessorCount,
            RamTotalBytes = ramTotal,
            MotherboardModel = deviceProfile.MotherboardModel ?? "",
            BiosVersion = deviceProfile.BiosVersion ?? "",
            BiosReleaseDate = deviceProfile.BiosReleaseDate ?? "",
            OsInstallDate = deviceProfile.OsInstallDate ?? ""
        };

        // NICs — MAC addresses of operational interfaces
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up are listed, and an interface with an empty physical
                // address is skipped. An enumeration failure leaves the list as far as it got.
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var mac = ni.GetPhysicalAddress()?.ToString() ?? "";
                if (!string.IsNullOrEmpty(mac)) hw.MacAddresses.Add(mac);
            }
        }
        catch { }

        // Predictive disk failure — disk reliability (SMART+wear+hours).
        try
        {
            var diskReliability = AlriVio.Agent.Common.Collectors.DiskHealthCollector.CollectDiskReliability();
            foreach (var d in diskReliability)
            {
                // Fields are copied unchanged from the collector's records. A collector failure is
                // logged, and the disk list stays empty.
                hw.DiskReliability.Add(new DiskReliability
                {
                    DeviceId = d.DeviceId,
                    MediaType = d.MediaType,
                    PowerOnHours = d.PowerOnHours,
                    SsdLifeUsedPct = d.SsdLifeUsedPct,
                    ReallocatedSectors = d.ReallocatedSectors,
                    SmartStatus = d.SmartStatus
                });
            }
        }
        catch (Exception ex) { _log.Error($"[NATS-HB] disk reliability collect failed: {ex.Message}"); }

        inventory.Hardware = hw;

        // Software inventory — Windows only (registry-backed).
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            try
            {
                // Entries pass through MapSoftwareToProto, which is lazy, so errors raised while
                // the collector's sequence is enumerated also land in this catch.
                var entries = Collectors.SoftwareCollector.CollectInstalledSoftware();
                foreach (var sw in MapSoftwareToProto(entries))
                    inventory.InstalledSoftware.Add(sw);
            }
            catch (Exception ex) { _log.Error($"[NATS-HB] software collect failed: {ex.Message}"); }
        }

        // The event is published even when parts of the hardware or software collection failed.
        var env = WrapEnvelope(new AgentEvent { HeartbeatInventory = inventory });
        var data = env.ToByteArray();
        await _nc.PublishAsync($"tenant.{_tenantId}.agent.{_agentId}.event.heartbeat.inventory", data,
            cancellationToken: ct).ConfigureAwait(false);
        _log.Agent($"[NATS-HB] inventory published (software={inventory.InstalledSoftware.Count}, hardware MAC count={hw.MacAddresses.Count}, disks={hw.DiskReliability.Count})");
    }

    /// <summary>Maps .NET ServiceStartMode enum to canonical wire string.</summary>
    public static string MapStartupType(global::System.ServiceProcess.ServiceStartMode mode) => mode switch
    {
        global::System.ServiceProcess.ServiceStartMode.Automatic => "auto",
        global::System.ServiceProcess.ServiceStartMode.Manual => "manual",
        global::System.ServiceProcess.ServiceStartMode.Disabled => "disabled",
        global::System.ServiceProcess.ServiceStartMode.Boot => "boot",
        global::System.ServiceProcess.ServiceStartMode.System => "system",
        _ => mode.ToString().ToLowerInvariant()
    };

    /// <summary>Maps internal SoftwareCollector entries to wire proto entries (pure mapping).</summary>
    public static IEnumerable<Alrivio.Agent.V1.SoftwareEntry> MapSoftwareToProto(IEnumerable<SoftwareEntry>? entries)
    {
        // Null input yields nothing. Entries with blank names are dropped, null text fields become
        // empty strings, and a negative size is clamped, so -1 becomes 0 before the cast to ulong.
        // Mapping runs lazily as the caller enumerates.
        if (entries is null) yield break;
        foreach (var sw in entries)
        {
            if (string.IsNullOrWhiteSpace(sw.Name)) continue;
            yield return new Alrivio.Agent.V1.SoftwareEntry
            {
                Name = sw.Name,
                Version = sw.Version ?? "",
                Publisher = sw.Publisher ?? "",
                InstallDate = sw.InstallDate ?? "",
                SizeBytes = (ulong)(sw.SizeBytes < 0 ? 0 : sw.SizeBytes)
            };
        }
    }

    /// <summary>
    /// Mutates and returns the same event instance. Id is a GUID in hyphenated form, and TraceId is
    /// a separate GUID written as 32 hex digits without hyphens. At records the wrap time, not the
    /// sample time.
    /// </summary>
    private AgentEvent WrapEnvelope(AgentEvent partial)
    {
        partial.Id = Guid.NewGuid().ToString();
        partial.At = Timestamp.FromDateTime(DateTime.UtcNow);
        partial.SchemaVersion = 1;
        partial.TenantId = _tenantId;
        partial.AgentId = _agentId;
        partial.TraceId = Guid.NewGuid().ToString("N");
        return partial;
    }

    /// <summary>
    /// System-wide busy share of CPU time since the previous call (since boot on the first call),
    /// read from GetSystemTimes on Windows or /proc/stat on Linux. Where neither is available, this
    /// falls back to CPU time used by this process over its wall-clock lifetime times the core count.
    /// For example, 60 s CPU over 100 s on 4 cores gives 60*100/400 = 15. Math.Max(1, ...) avoids
    /// dividing by zero in the first second. Any failure reads as 0.
    /// </summary>
    private static double GetCurrentCpuPct()
    {
        try
        {
            if (TryReadSystemCpuTimes(out var idle, out var total))
            {
                // The previous counters are static, so every instance shares them, as do all three
                // tiers that sample metrics. Each result therefore covers the time since whichever
                // caller sampled last. The lock keeps read, subtract and store as one step when
                // loops sample at the same time.
                lock (_cpuLock)
                {
                    var dIdle = idle - _prevCpuIdle;
                    var dTotal = total - _prevCpuTotal;
                    _prevCpuIdle = idle;
                    _prevCpuTotal = total;
                    // The busy share is the total delta minus the idle delta, divided by the total
                    // delta; for example, a total of +400 with idle +300 gives 25. A zero or
                    // negative total delta, as when two calls read the same counters, gives 0.
                    return dTotal <= 0 ? 0 : Math.Clamp(100.0 * (dTotal - dIdle) / dTotal, 0, 100);
                }
            }
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            return proc.TotalProcessorTime.TotalSeconds * 100
                / Math.Max(1, (DateTime.Now - proc.StartTime).TotalSeconds * Environment.ProcessorCount);
        }
        catch { return 0; }
    }

    private static readonly object _cpuLock = new();
    private static long _prevCpuIdle;
    private static long _prevCpuTotal;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    private static bool TryReadSystemCpuTimes(out long idle, out long total)
    {
        idle = 0; total = 0;
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Windows reports cumulative idle, kernel and user times. A false return sends the
            // caller to the process-time fallback.
            if (!GetSystemTimes(out var i, out var k, out var u)) return false;
            idle = i;
            // For example, idle 70, kernel 90 and user 30 give a total of 120, of which 50 is
            // busy.
            total = k + u; // kernel time includes idle time
            return true;
        }
        // On other platforms the aggregate cpu line of /proc/stat is used. A missing file, or a
        // first line that does not start with "cpu ", also falls back.
        if (!File.Exists("/proc/stat")) return false;
        var line = File.ReadLines("/proc/stat").FirstOrDefault();
        if (line is null || !line.StartsWith("cpu ")) return false;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 6) return false;
        // Total sums the first eight counters (user, nice, system, idle, iowait, irq, softirq,
        // steal), and idle counts idle plus iowait. The length check above guarantees that fields
        // 4 and 5 exist. A non-numeric field makes long.Parse throw, which GetCurrentCpuPct turns
        // into 0.
        for (var n = 1; n < parts.Length && n <= 8; n++) total += long.Parse(parts[n]);
        idle = long.Parse(parts[4]) + long.Parse(parts[5]);
        return true;
    }

    /// <summary>
    /// Cancels first, then waits up to 2 s per loop, so disposal can block for up to 8 s. Failures
    /// from cancelling and waiting are swallowed, including the AggregateException that Wait raises
    /// for a cancelled task.
    /// </summary>
    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _lightTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _fullTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _extendedTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _inventoryTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts?.Dispose();
    }
}
