using System.Diagnostics;
using System.Management;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Top processes by CPU share over a one-second sample (then by resident memory). CPU is a share
/// of the whole machine, so a process busy on one of 8 cores shows 12.5.
/// </summary>
public static class ProcessCollector
{
    public static List<ProcessInfo> CollectTopProcesses(int count)
    {
        var before = new Dictionary<int, TimeSpan>();
        foreach (var p in Process.GetProcesses())
            using (p) { try { before[p.Id] = p.TotalProcessorTime; } catch { } }
        var sw = Stopwatch.StartNew();
        Thread.Sleep(1000);

        var rows = new List<ProcessInfo>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    double cpu = 0;
                    // Processes the agent may not open, or that started during the sample, keep 0%.
                    try
                    {
                        if (before.TryGetValue(p.Id, out var t0))
                            cpu = (p.TotalProcessorTime - t0).TotalMilliseconds * 100
                                  / (sw.Elapsed.TotalMilliseconds * Environment.ProcessorCount);
                    }
                    catch { }
                    rows.Add(new ProcessInfo { Pid = p.Id, Name = p.ProcessName, CpuPct = Math.Round(Math.Max(0, cpu), 1), RamBytes = p.WorkingSet64 });
                }
                catch { } // exited between enumeration and read
            }
        }

        var top = rows.OrderByDescending(r => r.CpuPct).ThenByDescending(r => r.RamBytes).Take(count).ToList();
        foreach (var row in top) row.User = GetOwner(row.Pid);
        return top;
    }

    private static string GetOwner(int pid)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT Handle FROM Win32_Process WHERE ProcessId = {pid}");
            foreach (ManagementObject m in searcher.Get())
            {
                using (m)
                {
                    using var outParams = m.InvokeMethod("GetOwner", null, null);
                    var user = outParams?["User"]?.ToString();
                    var domain = outParams?["Domain"]?.ToString();
                    if (string.IsNullOrEmpty(user)) return "";
                    return string.IsNullOrEmpty(domain) ? user : $"{domain}\\{user}";
                }
            }
        }
        catch { }
        return "";
    }
}
