using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;

namespace AlriVio.Agent.Common.Collectors;

public static class StorageControllerCollector
{
    /// <summary>Classify from the WMI Win32_SCSIController / PnP name.</summary>
    public static StorageControllerInfo Classify(string name)
    {
        name = name ?? "";
        var info = new StorageControllerInfo
        {
            Model = name,
            Vendor = DetectVendor(name),
            RaidLevel = null,
            ArrayStatus = null,
            DetailSource = "wmi",
        };
        // Order matters: vendor RAID names are checked before HBA patterns, and the generic RAID
        // word after, so "MegaRAID SAS 9361" is hw_raid rather than hba.
        if (Regex.IsMatch(name, "Smart Array|PERC|MegaRAID", RegexOptions.IgnoreCase))
            info.Type = "hw_raid";
        else if (Regex.IsMatch(name, @"\bHBA\b|Fusion-MPT|SAS\d", RegexOptions.IgnoreCase))
            info.Type = "hba";
        else if (Regex.IsMatch(name, @"\bRAID\b", RegexOptions.IgnoreCase))
            info.Type = "hw_raid";
        else if (Regex.IsMatch(name, "AHCI", RegexOptions.IgnoreCase))
            info.Type = "ahci";
        else
            info.Type = "unknown";
        return info;
    }

    private static string DetectVendor(string name)
    {
        // HPE? with a trailing word boundary matches "HP" or "HPE" as a whole word but not an
        // inner substring such as "HPx".
        if (Regex.IsMatch(name, @"Smart Array|HPE?\b", RegexOptions.IgnoreCase)) return "hpe";
        if (Regex.IsMatch(name, "PERC|Dell", RegexOptions.IgnoreCase)) return "dell";
        if (Regex.IsMatch(name, "MegaRAID|AVAGO|LSI|Broadcom", RegexOptions.IgnoreCase)) return "broadcom";
        if (Regex.IsMatch(name, "Intel", RegexOptions.IgnoreCase)) return "intel";
        return "";
    }

    /// <summary>
    /// Best-effort parse of a vendor RAID CLI's controller listing.
    /// The underlying utilities (perccli, storcli, ssacli) all print a table
    /// of the logical drives attached to the controller, typically showing
    /// RAID level and state like:
    ///   "DG/VD  TYPE  State  Access" with rows like "0/0  RAID1   Optl   RW".
    /// We match the first logical-drive row and map the state/level back into
    /// normalized strings.
    /// </summary>
    public static StorageControllerInfo ParseVendorCli(string name, string stdout)
    {
        var info = Classify(name);
        if (string.IsNullOrWhiteSpace(stdout)) return info;
        // Only the first DG/VD row is used, so on a multi-array controller the reported level and
        // state belong to the first array.
        var m = Regex.Match(stdout,
            @"\d+/\d+\s+(?<level>RAID\d+)\s+(?<state>[A-Za-z]+)",
            RegexOptions.IgnoreCase);
        if (!m.Success) return info;
        info.RaidLevel = m.Groups["level"].Value.ToUpperInvariant();
        info.ArrayStatus = MapRaidState(m.Groups["state"].Value);
        info.DetailSource = "vendor_cli";
        return info;
    }

    /// <summary>
    /// Unrecognized state codes give null, leaving the status unknown rather than guessing health.
    /// </summary>
    private static string? MapRaidState(string state) => state.ToLowerInvariant() switch
    {
        "optl" => "Healthy",
        "pdgd" or "dgrd" => "Degraded",
        "rbld" => "Rebuilding",
        "offln" or "fld" => "Failed",
        _ => null,
    };

    public static List<StorageControllerInfo> Collect()
    {
        // Case-insensitive keys merge the same controller reported by both the SCSI and PnP
        // queries.
        var byModel = new Dictionary<string, StorageControllerInfo>(StringComparer.OrdinalIgnoreCase);
        void Add(string? model)
        {
            if (string.IsNullOrWhiteSpace(model)) return;
            if (byModel.ContainsKey(model)) return;
            byModel[model] = Classify(model);
        }
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_SCSIController");
            foreach (ManagementObject mo in searcher.Get()) Add(mo["Name"]?.ToString());
        }
        catch { }
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name FROM Win32_PnPEntity WHERE PNPClass='SCSIAdapter' OR PNPClass='HDC'");
            foreach (ManagementObject mo in searcher.Get()) Add(mo["Name"]?.ToString());
        }
        catch { }

        if (byModel.Count == 0) return new List<StorageControllerInfo>();

        // Vendor CLI lookups are applied only to controllers whose type is
        // hw_raid — those are the ones that benefit from RAID-level
        // knowledge. Best-effort; a hanging CLI is killed after a timeout.
        var vendorCli = FindVendorCli();
        if (vendorCli is not null)
        {
            // A single listing from controller 0 is applied to every hw_raid entry, so several
            // RAID controllers all get the same parsed values.
            var stdout = RunCli(vendorCli, "/c0 show");
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                foreach (var key in byModel.Keys.ToList())
                {
                    if (byModel[key].Type == "hw_raid")
                        byModel[key] = ParseVendorCli(key, stdout);
                }
            }
        }
        return byModel.Values.ToList();
    }

    // Known tool names for each vendor. We look at PATH and a few common
    // Windows install paths and pick the first one that exists.
    private static readonly string[] KnownCliBinaries = new[]
    {
        "perccli64.exe", "perccli.exe", "storcli64.exe", "storcli.exe", "ssacli.exe",
    };
    private static readonly string[] KnownCliDirs = new[]
    {
        @"C:\Program Files\Dell\PERCCLI",
        @"C:\Program Files\LSI\storcli",
        @"C:\Program Files\Smart Storage Administrator\ssacli\bin",
    };

    private static string? FindVendorCli()
    {
        var pathDirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // Binary order outranks directory order: a perccli anywhere wins over storcli or ssacli.
        foreach (var bin in KnownCliBinaries)
            foreach (var dir in pathDirs.Concat(KnownCliDirs))
            {
                try
                {
                    var candidate = Path.Combine(dir, bin);
                    // Path.Combine can throw on malformed PATH entries, so each candidate is
                    // guarded separately.
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
        return null;
    }

    private static string? RunCli(string exePath, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (p is null) return null;
            // Stdout and stderr are both read in the background, so a stalled tool or one writing
            // a large amount to stderr is still killed by the 5-second timeout.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(5000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return stdoutTask.GetAwaiter().GetResult();
        }
        catch { return null; }
    }
}
