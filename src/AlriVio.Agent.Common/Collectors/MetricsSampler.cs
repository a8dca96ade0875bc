using System.Management;
using System.Net.NetworkInformation;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Samples CPU (total, per core, temperature), memory, the fullest fixed drive, per-disk I/O and
/// per-NIC traffic every 10 s in the background. <see cref="GetAggregated"/> rolls up and clears
/// the samples taken since its previous call, so each heartbeat reports its own interval. CPU,
/// temperature and disk I/O come from WMI performance classes and stay 0 / null where WMI is
/// missing; drives and NIC counters are read through .NET on every platform.
/// </summary>
public sealed class MetricsSampler : IDisposable
{
    private const int IntervalMs = 10_000;
    private const int MaxSamples = 60; // 10 minutes when nobody drains the buffer

    private sealed record Sample(int Cpu, List<int> PerCore, int? CpuTemp, int Mem, long MemUsed, int DiskWorst,
        Dictionary<string, (long Read, long Write)> Disks, Dictionary<string, (long Sent, long Recv)> Nics);

    private readonly object _lock = new();
    private readonly List<Sample> _samples = new();
    private readonly Timer _timer;
    private Dictionary<string, (long Sent, long Recv)>? _lastNicBytes;
    private DateTime _lastNicAt;
    private int _sampling;

    public MetricsSampler()
    {
        _timer = new Timer(_ => TakeSample(), null, 0, IntervalMs);
    }

    public AggregatedMetrics GetAggregated()
    {
        List<Sample> s;
        lock (_lock) { s = new List<Sample>(_samples); _samples.Clear(); }
        var agg = new AggregatedMetrics { SampleCount = s.Count, UptimeSeconds = Environment.TickCount64 / 1000 };
        if (s.Count == 0) return agg;

        agg.CpuAvg = (int)Math.Round(s.Average(x => x.Cpu));
        agg.CpuMin = s.Min(x => x.Cpu);
        agg.CpuMax = s.Max(x => x.Cpu);
        var temps = s.Where(x => x.CpuTemp.HasValue).Select(x => x.CpuTemp!.Value).ToList();
        if (temps.Count > 0) { agg.CpuTempAvg = (int)Math.Round(temps.Average()); agg.CpuTempMax = temps.Max(); }
        var cores = s.Max(x => x.PerCore.Count);
        if (cores > 0)
            agg.PerCoreCpu = Enumerable.Range(0, cores)
                .Select(i => (int)Math.Round(s.Where(x => x.PerCore.Count > i).Average(x => x.PerCore[i]))).ToList();
        agg.MemoryAvg = (int)Math.Round(s.Average(x => x.Mem));
        agg.MemoryMin = s.Min(x => x.Mem);
        agg.MemoryMax = s.Max(x => x.Mem);
        agg.MemoryUsedBytes = s[^1].MemUsed;
        agg.DiskWorstPct = s.Max(x => x.DiskWorst);

        (agg.DiskReadAvg, agg.DiskReadMax) = Totals(s, x => x.Disks.Count, x => x.Disks.Values.Sum(d => d.Read));
        (agg.DiskWriteAvg, agg.DiskWriteMax) = Totals(s, x => x.Disks.Count, x => x.Disks.Values.Sum(d => d.Write));
        (agg.NetSentAvg, agg.NetSentMax) = Totals(s, x => x.Nics.Count, x => x.Nics.Values.Sum(n => n.Sent));
        (agg.NetRecvAvg, agg.NetRecvMax) = Totals(s, x => x.Nics.Count, x => x.Nics.Values.Sum(n => n.Recv));
        agg.DiskNamesIo = s.SelectMany(x => x.Disks.Keys).Distinct().ToList();
        (agg.DiskReadAvgPerDisk, agg.DiskReadMaxPerDisk) = PerKey(s, agg.DiskNamesIo, x => x.Disks, v => v.Read);
        (agg.DiskWriteAvgPerDisk, agg.DiskWriteMaxPerDisk) = PerKey(s, agg.DiskNamesIo, x => x.Disks, v => v.Write);
        agg.NicNames = s.SelectMany(x => x.Nics.Keys).Distinct().ToList();
        (agg.NetSentAvgPerNic, agg.NetSentMaxPerNic) = PerKey(s, agg.NicNames, x => x.Nics, v => v.Sent);
        (agg.NetRecvAvgPerNic, agg.NetRecvMaxPerNic) = PerKey(s, agg.NicNames, x => x.Nics, v => v.Recv);
        return agg;
    }

    /// <summary>
    /// Average and maximum of a per-sample total over the samples that have readings: WMI may be
    /// missing, and the first NIC sample has no previous counters to take a rate from.
    /// </summary>
    private static (long, long) Totals(List<Sample> s, Func<Sample, int> count, Func<Sample, long> total)
    {
        var vals = s.Where(x => count(x) > 0).Select(total).ToList();
        return vals.Count == 0 ? (0, 0) : ((long)vals.Average(), vals.Max());
    }

    /// <summary>Average and maximum of one value per name, over the samples that have that name.</summary>
    private static (List<long>, List<long>) PerKey<T>(List<Sample> s, List<string> names,
        Func<Sample, Dictionary<string, T>> map, Func<T, long> value)
    {
        var vals = names.Select(n => s.Where(x => map(x).ContainsKey(n)).Select(x => value(map(x)[n])).ToList()).ToList();
        return (vals.Select(v => (long)v.Average()).ToList(), vals.Select(v => v.Max()).ToList());
    }

    private void TakeSample()
    {
        // A slow WMI call must not let timer callbacks pile up.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            int cpu = 0;
            var perCore = new List<(int Index, int Pct)>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor");
                foreach (ManagementObject m in searcher.Get())
                {
                    using (m)
                    {
                        var name = m["Name"]?.ToString() ?? "";
                        var pct = (int)Math.Min(100, Convert.ToUInt64(m["PercentProcessorTime"] ?? 0UL));
                        if (name == "_Total") cpu = pct;
                        else if (int.TryParse(name, out var idx)) perCore.Add((idx, pct));
                    }
                }
            }
            catch { }

            int? temp = null;
            try
            {
                // CurrentTemperature is in tenths of a kelvin; the hottest zone is kept.
                using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
                foreach (ManagementObject m in searcher.Get())
                    using (m)
                    {
                        var c = (int)Math.Round(Convert.ToDouble(m["CurrentTemperature"] ?? 0) / 10 - 273.15);
                        if (c > 0 && (temp is null || c > temp)) temp = c;
                    }
            }
            catch { }

            var mem = NativeHelpers.GetMemoryStatus();
            var memUsed = mem is null ? 0L : (long)(mem.Value.ullTotalPhys - mem.Value.ullAvailPhys);

            int diskWorst = 0;
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady || d.DriveType != DriveType.Fixed || d.TotalSize <= 0) continue;
                    diskWorst = Math.Max(diskWorst, (int)((d.TotalSize - d.AvailableFreeSpace) * 100 / d.TotalSize));
                }
            }
            catch { }

            var disks = new Dictionary<string, (long Read, long Write)>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DiskReadBytesPersec, DiskWriteBytesPersec FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk");
                foreach (ManagementObject m in searcher.Get())
                {
                    using (m)
                    {
                        var name = m["Name"]?.ToString() ?? "";
                        if (name == "_Total") continue;
                        disks[name] = ((long)Convert.ToUInt64(m["DiskReadBytesPersec"] ?? 0UL), (long)Convert.ToUInt64(m["DiskWriteBytesPersec"] ?? 0UL));
                    }
                }
            }
            catch { }

            var sample = new Sample(cpu, perCore.OrderBy(c => c.Index).Select(c => c.Pct).ToList(), temp,
                (int)(mem?.dwMemoryLoad ?? 0), memUsed, diskWorst, disks, SampleNics());
            lock (_lock)
            {
                _samples.Add(sample);
                if (_samples.Count > MaxSamples) _samples.RemoveAt(0);
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    /// <summary>Bytes per second per up, non-loopback NIC since the previous sample; empty on the first.</summary>
    private Dictionary<string, (long Sent, long Recv)> SampleNics()
    {
        var rates = new Dictionary<string, (long Sent, long Recv)>();
        var now = DateTime.UtcNow;
        var current = new Dictionary<string, (long Sent, long Recv)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var st = nic.GetIPStatistics();
                current[nic.Name] = (st.BytesSent, st.BytesReceived);
            }
        }
        catch { }

        var secs = (now - _lastNicAt).TotalSeconds;
        if (_lastNicBytes != null && secs > 0)
        {
            foreach (var (name, cur) in current)
            {
                // Counters that went backwards (adapter reset) give no rate for this sample.
                if (_lastNicBytes.TryGetValue(name, out var prev) && cur.Sent >= prev.Sent && cur.Recv >= prev.Recv)
                    rates[name] = ((long)((cur.Sent - prev.Sent) / secs), (long)((cur.Recv - prev.Recv) / secs));
            }
        }
        _lastNicBytes = current;
        _lastNicAt = now;
        return rates;
    }

    public void Dispose() => _timer.Dispose();
}
