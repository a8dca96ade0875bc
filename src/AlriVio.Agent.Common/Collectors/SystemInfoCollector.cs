/*
 * Gathers a Windows machine's hardware, OS, memory, disk, network, account and domain details into
 * a HELLO payload, and builds lightweight metric payloads. CPU model, OS name, SMBIOS identity and
 * CPU package totals are read once into static fields and reused on later calls. Memory, disks,
 * adapters, users, domain, DNS and storage controllers are read fresh on every full collection.
 * CPU load comes from WMI at most every ten seconds and is shared by the full collection and the
 * single-point alert metrics. Most queries catch their exceptions and return empty or zero values,
 * so one failing source leaves a field blank instead of stopping the collection.
 */
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NetworkInfo = AlriVio.Agent.Core.Models.NetworkAdapterPayload;

namespace AlriVio.Agent.Common.Collectors;

public static class SystemInfoCollector
{
    // CPU load cached from Win32_Processor (updated with rate limiting)
    private static DateTime _lastCpuQuery = DateTime.MinValue;
    private static int _cachedCpuLoad;
    /// <summary>
    /// Guards the load value and its timestamp as a pair; the WMI query itself runs outside the
    /// lock, so concurrent callers that find the value expired may each query.
    /// </summary>
    private static readonly object _cpuLock = new();

    // Hardware info cached across calls — WMI queries are expensive
    private static string? _cachedCpuModel;
    private static string? _cachedSerial;
    private static string? _cachedManufacturer;
    private static string? _cachedProduct;
    private static string? _cachedOsName;
    private static int _cachedCpuSockets;
    private static int _cachedCpuPhysicalCores;
    private static int _cachedCpuLogicalProcs;
    private static int? _cachedCpuClockMhz;
    /// <summary>
    /// Set only after every hardware field is filled; there is no lock, so concurrent first calls
    /// may each run the queries and write the fields.
    /// </summary>
    private static bool _hardwareCached;

    /// <summary>Collects all system info for HELLO message (includes disks, network, serial).</summary>
    public static SystemInfoData CollectSystemInfo(string agentVersion)
    {
        // Must run first, because the initializer below reads the cached hardware fields.
        EnsureHardwareCache();

        // A null status makes every memory figure below zero.
        var memStatus = NativeHelpers.GetMemoryStatus();
        var totalMem = (long)(memStatus?.ullTotalPhys ?? 0);
        var availMem = (long)(memStatus?.ullAvailPhys ?? 0);
        var usedMem = totalMem - availMem;
        var memUsedPct = (int)(memStatus?.dwMemoryLoad ?? 0);

        // The page-file totals include physical memory, so subtracting RAM leaves swap alone: a 24
        // GiB commit limit with 16 GiB RAM gives 8 GiB swap. Math.Max keeps swap used from going
        // negative.
        var totalSwap = (long)(memStatus?.ullTotalPageFile ?? 0) - totalMem;
        var availSwap = (long)(memStatus?.ullAvailPageFile ?? 0) - availMem;
        var swapUsed = Math.Max(0, totalSwap - availSwap);

        // TickCount64 counts milliseconds since boot; the division yields whole seconds.
        var uptime = Environment.TickCount64 / 1000;

        var info = new SystemInfoData
        {
            Hostname = Environment.MachineName,
            Platform = "win32",
            Arch = RuntimeInformation.OSArchitecture.ToString().ToLower(),
            OsVersion = _cachedOsName ?? "",
            Cpu = new CpuInfo
            {
                Model = _cachedCpuModel ?? "",
                Cores = Environment.ProcessorCount,
                UsagePercent = GetCpuUsageCached(),
                Sockets = _cachedCpuSockets,
                PhysicalCores = _cachedCpuPhysicalCores,
                LogicalProcessors = _cachedCpuLogicalProcs,
                ClockMhz = _cachedCpuClockMhz,
            },
            Memory = new MemoryInfo
            {
                Total = totalMem,
                Free = availMem,
                Used = usedMem,
                UsagePercent = memUsedPct,
                SwapUsed = swapUsed,
            },
            Disks = GetDisks(),
            Network = GetNetworkInterfaces(),
            Uptime = uptime,
            UptimeFormatted = FormatUptime(uptime),
            SerialNumber = _cachedSerial ?? "",
            ModelName = $"{_cachedManufacturer} {_cachedProduct}".Trim(),
            AgentVersion = agentVersion,
            LocalUsers = GetLocalUsers(),
            LastReboot = GetLastRebootTime(),
            Domain = GetDomainOrWorkgroup(),
            DnsServers = GetDnsServers(),
        };
        var storageRows = StorageControllerCollector.Collect();
        // An empty or null controller list is stored as null.
        info.StorageControllers = storageRows != null && storageRows.Count > 0 ? storageRows : null;
        return info;
    }

    private static void EnsureHardwareCache()
    {
        // Once set, later calls skip the native and WMI reads entirely.
        if (_hardwareCached) return;

        _cachedCpuModel = NativeHelpers.GetCpuModelName();
        _cachedOsName = NativeHelpers.GetOsDisplayName();

        var (serial, manufacturer, product) = NativeHelpers.GetSmbiosInfo();
        _cachedSerial = serial;
        _cachedManufacturer = manufacturer;
        _cachedProduct = product;

        // Fills the socket, core and clock fields from Win32_Processor.
        EnsureCpuDetailCache();

        _hardwareCached = true;
    }

    /// <summary>Queries Win32_Processor for the CPU load percentage, reusing the cached value for 10 seconds.</summary>
    private static int GetCpuUsageCached()
    {
        lock (_cpuLock)
        {
            // The timestamp starts at DateTime.MinValue, so the first call always queries.
            // Afterwards the cached load is returned until ten seconds have passed.
            if ((DateTime.UtcNow - _lastCpuQuery).TotalSeconds < 10)
                return _cachedCpuLoad;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
            // Returns the first row with a non-null LoadPercentage, so on multi-package machines
            // only that package's load is used.
            foreach (var obj in searcher.Get())
            {
                var load = obj["LoadPercentage"];
                if (load != null)
                {
                    var value = Convert.ToInt32(load);
                    lock (_cpuLock)
                    {
                        _cachedCpuLoad = value;
                        // The timestamp advances only on success, so a failed or empty query is
                        // retried on the next call. Until then the stale value is returned, which
                        // is 0 before any success.
                        _lastCpuQuery = DateTime.UtcNow;
                    }
                    return value;
                }
            }
        }
        catch { }

        return _cachedCpuLoad;
    }

    private static int GetDiskWorstPercent()
    {
        var worst = 0;
        try
        {
            foreach (var di in DriveInfo.GetDrives())
            {
                if (di.IsReady && di.DriveType == DriveType.Fixed)
                {
                    // Integer percent, truncated: 500 GB total with 125 GB free gives 75.
                    var used = (int)((di.TotalSize - di.AvailableFreeSpace) * 100 / di.TotalSize);
                    if (used > worst) worst = used;
                }
            }
        }
        catch { }
        return worst;
    }

    /// <summary>One logical CPU package from <c>Win32_Processor</c> (one row per socket).</summary>
    internal readonly record struct CpuSocketRow(int Cores, int LogicalProcessors, int MaxClockMhz);

    /// <summary>Rolls up per-package rows. Sockets = row count. Physical cores = sum of <c>NumberOfCores</c>.
    /// Logical processors = sum of <c>NumberOfLogicalProcessors</c>. Clock = max package MaxClockSpeed (MHz).</summary>
    internal static (int Sockets, int PhysicalCores, int LogicalProcessors, int? ClockMhz) AggregateCpuRows(
        IReadOnlyList<CpuSocketRow> rows)
    {
        // No rows, as when the WMI query failed, yields zeros and a null clock.
        if (rows == null || rows.Count == 0)
            return (0, 0, 0, null);

        // Two rows (8, 16, 2400) and (8, 16, 2600) aggregate to 2 sockets, 16 cores, 32 logical
        // processors and 2600 MHz.
        var sockets = rows.Count;
        var physicalCores = rows.Sum(r => r.Cores);
        var logicalProcs = rows.Sum(r => r.LogicalProcessors);
        var maxClock = rows.Max(r => r.MaxClockMhz);
        // A maximum clock of 0 means no package reported a speed, so null is returned instead.
        return (sockets, physicalCores, logicalProcs, maxClock > 0 ? maxClock : null);
    }

    private static void EnsureCpuDetailCache()
    {
        var rows = new List<CpuSocketRow>();
        try
        {
            // IMPORTANT: Win32_Processor returns one row per PACKAGE (SOCKET), not per core.
            // A dual-socket Xeon: Sockets=2, PhysicalCores=sum(two rows), ClockMhz=max(two rows).
            using var searcher = new ManagementObjectSearcher(
                "SELECT NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
            foreach (var obj in searcher.Get())
            {
                // A missing or unconvertible value becomes 0, but the row is still added and still
                // counts as a socket.
                var cores = ToInt(obj["NumberOfCores"]);
                var logical = ToInt(obj["NumberOfLogicalProcessors"]);
                var clock = ToInt(obj["MaxClockSpeed"]);
                rows.Add(new CpuSocketRow(cores, logical, clock));
            }
        }
        catch { }

        // Runs even when the query threw, so the cache then holds zeros and a null clock.
        var agg = AggregateCpuRows(rows);
        _cachedCpuSockets = agg.Sockets;
        _cachedCpuPhysicalCores = agg.PhysicalCores;
        _cachedCpuLogicalProcs = agg.LogicalProcessors;
        _cachedCpuClockMhz = agg.ClockMhz;
    }

    /// <summary>
    /// Maps null or any conversion failure to 0 instead of throwing.
    /// </summary>
    private static int ToInt(object? o)
    {
        if (o == null) return 0;
        try { return Convert.ToInt32(o); } catch { return 0; }
    }

    /// <summary>Collects lightweight metrics + per-NIC/per-disk breakdown from a sample buffer snapshot.</summary>
    public static MetricsData CollectLightMetrics(AggregatedMetrics agg)
    {
        // Copies the prepared summary field by field with no further computation.
        return new MetricsData
        {
            CpuUsagePercent = agg.CpuAvg,
            CpuMin = agg.CpuMin,
            CpuMax = agg.CpuMax,
            CpuTempAvg = agg.CpuTempAvg,
            CpuTempMax = agg.CpuTempMax,
            PerCoreCpu = agg.PerCoreCpu,
            MemoryUsagePercent = agg.MemoryAvg,
            MemoryMin = agg.MemoryMin,
            MemoryMax = agg.MemoryMax,
            MemoryUsedBytes = agg.MemoryUsedBytes,
            DiskWorstPct = agg.DiskWorstPct,
            DiskReadAvg = agg.DiskReadAvg,
            DiskReadMax = agg.DiskReadMax,
            DiskWriteAvg = agg.DiskWriteAvg,
            DiskWriteMax = agg.DiskWriteMax,
            NetSentAvg = agg.NetSentAvg,
            NetSentMax = agg.NetSentMax,
            NetRecvAvg = agg.NetRecvAvg,
            NetRecvMax = agg.NetRecvMax,
            UptimeSeconds = agg.UptimeSeconds,
            SampleCount = agg.SampleCount,
            NicNames = agg.NicNames,
            NetSentAvgPerNic = agg.NetSentAvgPerNic,
            NetSentMaxPerNic = agg.NetSentMaxPerNic,
            NetRecvAvgPerNic = agg.NetRecvAvgPerNic,
            NetRecvMaxPerNic = agg.NetRecvMaxPerNic,
            DiskNamesIo = agg.DiskNamesIo,
            DiskReadAvgPerDisk = agg.DiskReadAvgPerDisk,
            DiskReadMaxPerDisk = agg.DiskReadMaxPerDisk,
            DiskWriteAvgPerDisk = agg.DiskWriteAvgPerDisk,
            DiskWriteMaxPerDisk = agg.DiskWriteMaxPerDisk,
        };
    }

    /// <summary>Collects lightweight single-point metrics for ALERT payload.</summary>
    public static MetricsData CollectLightMetrics()
    {
        var memStatus = NativeHelpers.GetMemoryStatus();
        var totalMem = (long)(memStatus?.ullTotalPhys ?? 0);
        var availMem = (long)(memStatus?.ullAvailPhys ?? 0);
        var usedMem = totalMem - availMem;
        var memUsedPct = (int)(memStatus?.dwMemoryLoad ?? 0);

        // Shares the ten-second CPU cache with the full collection.
        var cpuLoad = GetCpuUsageCached();

        // A single sample serves as average, minimum and maximum, so SampleCount is 1.
        return new MetricsData
        {
            CpuUsagePercent = cpuLoad,
            CpuMin = cpuLoad,
            CpuMax = cpuLoad,
            MemoryUsagePercent = memUsedPct,
            MemoryMin = memUsedPct,
            MemoryMax = memUsedPct,
            MemoryUsedBytes = usedMem,
            DiskWorstPct = GetDiskWorstPercent(),
            UptimeSeconds = Environment.TickCount64 / 1000,
            SampleCount = 1,
        };
    }

    private static List<DiskInfo> GetDisks()
    {
        var disks = new List<DiskInfo>();
        try
        {
            foreach (var di in DriveInfo.GetDrives())
            {
                if (di.IsReady && di.DriveType == DriveType.Fixed)
                {
                    var used = di.TotalSize - di.AvailableFreeSpace;
                    disks.Add(new DiskInfo
                    {
                        MountPoint = di.Name.TrimEnd('\\'),
                        Total = di.TotalSize,
                        Used = used,
                        Free = di.AvailableFreeSpace,
                        UsagePercent = di.TotalSize > 0 ? (int)(used * 100 / di.TotalSize) : 0,
                        FsType = di.DriveFormat,
                    });
                }
            }
        }
        catch { }
        return disks;
    }

    private static List<NetworkInfo> GetNetworkInterfaces()
    {
        var nets = new List<NetworkInfo>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Up, Unknown and Dormant adapters are kept; down or otherwise inactive ones are
                // skipped.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.OperationalStatus != OperationalStatus.Up &&
                    nic.OperationalStatus != OperationalStatus.Unknown &&
                    nic.OperationalStatus != OperationalStatus.Dormant)
                    continue;

                var props = nic.GetIPProperties();
                var mac = FormatMac(nic.GetPhysicalAddress().ToString());
                // The first IPv4 gateway goes on IPv4 entries and the first IPv6 gateway on IPv6
                // entries; either is "" when absent.
                var gw = props.GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";
                var gw6 = props.GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)?.ToString() ?? "";
                var dhcp = false;
                // An exception here only leaves dhcp false instead of dropping the adapter. The
                // same IPv4 flag is also reported on IPv6 entries.
                try { dhcp = props.GetIPv4Properties()?.IsDhcpEnabled ?? false; } catch { }
                var dhcpServer = props.DhcpServerAddresses
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";

                // Produces one entry per qualifying address, so an adapter with two addresses
                // appears twice and one with none does not appear.
                foreach (var addr in props.UnicastAddresses)
                {
                    var family = addr.Address.AddressFamily;
                    if (family == AddressFamily.InterNetwork)
                    {
                        nets.Add(new NetworkInfo
                        {
                            Name = nic.Name,
                            Address = addr.Address.ToString(),
                            Mac = mac,
                            Gateway = gw,
                            DhcpEnabled = dhcp,
                            DhcpServer = dhcpServer,
                            Subnet = addr.IPv4Mask?.ToString() ?? "",
                        });
                    }
                    else if (family == AddressFamily.InterNetworkV6 &&
                             !addr.Address.IsIPv6LinkLocal &&
                             !IPAddress.IsLoopback(addr.Address))
                    {
                        nets.Add(new NetworkInfo
                        {
                            Name = nic.Name,
                            Address = addr.Address.ToString(),
                            Mac = mac,
                            Gateway = gw6,
                            DhcpEnabled = dhcp,
                            DhcpServer = "",
                            Subnet = addr.PrefixLength.ToString(),
                        });
                    }
                }
            }
        }
        catch { }
        return nets;
    }

    /// <summary>Formats raw MAC hex string as AA:BB:CC:DD:EE:FF. Returns "" for invalid or all-zero MACs.</summary>
    internal static string FormatMac(string rawHex)
    {
        // Empty, odd-length and all-zero strings return "".
        if (string.IsNullOrEmpty(rawHex)) return "";
        if (rawHex.Length % 2 != 0) return "";
        if (rawHex.All(c => c == '0')) return "";

        // Splits into two-character pairs: "00155D01A2B3" becomes "00:15:5D:01:A2:B3".
        var bytes = Enumerable.Range(0, rawHex.Length / 2)
            .Select(i => rawHex.Substring(i * 2, 2).ToUpperInvariant());
        return string.Join(":", bytes);
    }

    private static List<string> GetLocalUsers()
    {
        var users = new List<string>();
        try
        {
            // The WQL filter keeps only local, enabled accounts; blank names are skipped below.
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_UserAccount WHERE LocalAccount=True AND Disabled=False");
            foreach (var obj in searcher.Get())
            {
                var name = obj["Name"]?.ToString();
                if (!string.IsNullOrEmpty(name)) users.Add(name);
            }
        }
        catch { }
        return users;
    }

    private static string GetLastRebootTime()
    {
        try
        {
            var uptimeMs = Environment.TickCount64;
            // Boot time is now minus uptime. The literal Z in the format is accurate because the
            // value is UTC.
            var bootTime = DateTime.UtcNow.AddMilliseconds(-uptimeMs);
            return bootTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        catch { return ""; }
    }

    private static string GetDomainOrWorkgroup()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Domain, PartOfDomain FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
            {
                // The Domain property holds either the domain or the workgroup name, and
                // PartOfDomain chooses the prefix. The first row returns at once.
                var domain = obj["Domain"]?.ToString() ?? "";
                var partOfDomain = Convert.ToBoolean(obj["PartOfDomain"] ?? false);
                return partOfDomain ? $"Domain: {domain}" : $"Workgroup: {domain}";
            }
        }
        catch { }
        // Reached only when the query throws or returns no rows.
        return Environment.UserDomainName;
    }

    private static List<string> GetDnsServers()
    {
        var dns = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Stricter than adapter collection: only adapters that are Up contribute DNS
                // servers.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                foreach (var addr in props.DnsAddresses)
                {
                    var addrStr = addr.ToString();
                    // Removes duplicates across adapters and keeps the order in which servers were
                    // first seen.
                    if (!dns.Contains(addrStr)) dns.Add(addrStr);
                }
            }
        }
        catch { }
        return dns;
    }

    private static string FormatUptime(long seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // 93784 seconds gives "1d 2h 3m"; 3725 seconds gives "1h 2m". Seconds are dropped in both
        // cases.
        return ts.Days > 0
            ? $"{ts.Days}d {ts.Hours}h {ts.Minutes}m"
            : $"{ts.Hours}h {ts.Minutes}m";
    }
}

/// <summary>Policy detection result: where the automatic update policy comes from and its details.</summary>
public sealed record PolicyDetectionResult(
    WindowsAutoUpdatePolicySource Source,
    WindowsAutoUpdatePolicyDetails Details);
