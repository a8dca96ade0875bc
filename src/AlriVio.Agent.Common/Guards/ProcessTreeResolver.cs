using System.Management;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Resolves a PID's parent and grandparent processes via WMI. Cache-free; read directly at
/// responder time (cold path) to reflect the current lineage for cmd.exe / gpupdate.exe / etc.
/// Non-throwing — returns what it can resolve.
/// </summary>
public static class ProcessTreeResolver
{
    /// <summary>
    /// Never throws. Fields it cannot resolve stay at their defaults, and no grandparent lookup
    /// happens when the parent PID is 0.
    /// </summary>
    public static ProcessTreeInfo Resolve(int pid)
    {
        var info = new ProcessTreeInfo();
        try
        {
            var (parentPid, parentName) = ParentOf(pid);
            info.ParentPid = parentPid;
            info.ParentProc = parentName;
            // PID 0 means the lookup failed or there is no parent, so it is not queried further.
            if (parentPid > 0)
            {
                var (_, grandName) = ParentOf(parentPid);
                info.GrandparentProc = grandName;
            }
        }
        catch { }
        return info;
    }

    /// <summary>
    /// When the process is not found it returns (0, null), which Resolve treats as having no
    /// parent.
    /// </summary>
    private static (int ParentPid, string? Name) ParentOf(int pid)
    {
        try
        {
            var query = $"SELECT ParentProcessId, Name FROM Win32_Process WHERE ProcessId = {pid}";
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var obj in searcher.Get())
                return (Convert.ToInt32(obj["ParentProcessId"]), obj["Name"]?.ToString());
        }
        catch { }
        return (0, null);
    }
}
