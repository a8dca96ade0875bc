using AlriVio.Agent.Common.Platform;
using Microsoft.Win32;

namespace AlriVio.Agent.Common.Collectors;

/// <summary>
/// Scans, installs and uninstalls Windows updates through the Windows Update Agent COM API
/// (Microsoft.Update.Session). Calls block for as long as Windows Update takes. A scan that cannot
/// reach the agent throws; install and uninstall report the failure in their result.
/// </summary>
public static class WindowsUpdateCollector
{
    /// <summary>
    /// Excludes installed, hidden and driver updates. InstallUpdate uses the same filter, so only
    /// updates the scan lists can be installed.
    /// </summary>
    private const string PendingCriteria = "IsInstalled=0 and IsHidden=0 and Type='Software'";

    public static PatchScanReport ScanAvailableUpdates()
    {
        dynamic session = CreateCom("Microsoft.Update.Session");
        dynamic result = session.CreateUpdateSearcher().Search(PendingCriteria);
        var report = new PatchScanReport();
        dynamic updates = result.Updates;
        // WUA collections are indexed from 0 through Item(i).
        for (int i = 0; i < (int)updates.Count; i++)
        {
            dynamic u = updates.Item(i);
            // Updates without a KB article are still listed, with an empty Kb.
            report.Patches.Add(new PatchInfo { Kb = KbOf(u), Title = (string)(u.Title ?? ""), Severity = SeverityOf(u) });
        }
        report.PendingReboot = CheckPendingReboot();
        try
        {
            // A failure here only leaves WindowsAutoUpdate unset. The Defender collector returns
            // null on its own failures, so neither one aborts the scan.
            report.WindowsAutoUpdate = new WindowsAutoUpdatePolicyDetector(
                new Win32RegistryAccessor(), new LsaDomainMembershipQuery(), new Win32FileSystem()).Detect();
        }
        catch (Exception ex) { Logger.Instance.Error($"Auto-update policy detection failed: {ex.Message}"); }
        report.WindowsDefenderRealtime = WindowsDefenderCollector.GetRealtimeState();
        return report;
    }

    public static PatchInstallResult InstallUpdate(string kb) => Run(kb, PendingCriteria, uninstall: false);

    /// <summary>
    /// This filter has no IsHidden clause, so hidden installed updates can still be uninstalled.
    /// </summary>
    public static PatchInstallResult UninstallUpdate(string kb) => Run(kb, "IsInstalled=1 and Type='Software'", uninstall: true);

    private static PatchInstallResult Run(string kb, string criteria, bool uninstall)
    {
        var result = new PatchInstallResult { Kb = kb };
        try
        {
            dynamic session = CreateCom("Microsoft.Update.Session");
            dynamic updates = session.CreateUpdateSearcher().Search(criteria).Updates;
            dynamic match = null!;
            // The first update whose KB matches, ignoring case, wins, and the loop stops there.
            for (int i = 0; i < (int)updates.Count && match == null; i++)
            {
                dynamic u = updates.Item(i);
                if (string.Equals(KbOf(u), kb, StringComparison.OrdinalIgnoreCase)) match = u;
            }
            if (match == null || (uninstall && !(bool)match.IsUninstallable))
            {
                result.Skipped = true;
                result.ErrorMessage = match == null
                    ? $"{kb} is not {(uninstall ? "installed" : "pending")} on this machine"
                    : $"{kb} cannot be uninstalled";
                return result;
            }

            dynamic coll = CreateCom("Microsoft.Update.UpdateColl");
            // Only an install accepts the EULA and downloads; an uninstall acts on what is already
            // installed.
            if (!uninstall && !(bool)match.EulaAccepted) match.AcceptEula();
            coll.Add(match);
            if (!uninstall && !(bool)match.IsDownloaded)
            {
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = coll;
                downloader.Download();
            }
            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = coll;
            dynamic outcome = uninstall ? installer.Uninstall() : installer.Install();
            // OperationResultCode: 2 succeeded, 3 succeeded with errors, 4 failed, 5 aborted.
            int code = (int)outcome.ResultCode;
            // Succeeded with errors still counts as success.
            result.Success = code is 2 or 3;
            result.RestartPending = (bool)outcome.RebootRequired;
            if (!result.Success) result.ErrorMessage = $"Windows Update result {code} (HRESULT 0x{(int)outcome.HResult:X8})";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        return result;
    }

    /// <summary>True when Windows Update or component servicing waits for a restart.</summary>
    public static bool CheckPendingReboot()
    {
        try
        {
            using var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            // The presence of either key is enough, and its values are not read. Any registry
            // error reports no pending reboot.
            if (wu != null) return true;
            using var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            return cbs != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// True inside the window's daily start–end span (both inclusive, wrapping midnight when start
    /// is after end) in its time zone; true when no window is set, since none restricts installs.
    /// </summary>
    public static bool IsInMaintenanceWindow(PatchMaintenanceWindow? window)
    {
        if (window == null || !window.Enabled) return true;
        // Times that do not parse return false and so block installs, unlike an absent or disabled
        // window.
        if (!TimeSpan.TryParse(window.StartTime, out var start) || !TimeSpan.TryParse(window.EndTime, out var end)) return false;
        TimeZoneInfo tz;
        try { tz = string.IsNullOrEmpty(window.Timezone) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(window.Timezone); }
        catch { tz = TimeZoneInfo.Local; }
        var tod = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).TimeOfDay;
        // Example: a window from 22:00 to 06:00 covers 23:30 and 05:00 but not 12:00. Equal start
        // and end take the wrapping branch and cover the whole day.
        return start < end ? tod >= start && tod <= end : tod >= start || tod <= end;
    }

    /// <summary>
    /// An unregistered ProgID throws, and in ScanAvailableUpdates that exception reaches the
    /// caller.
    /// </summary>
    private static dynamic CreateCom(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true)!)!;

    private static string KbOf(dynamic update)
    {
        dynamic ids = update.KBArticleIDs;
        return (int)ids.Count > 0 ? "KB" + (string)ids.Item(0) : "";
    }

    private static string SeverityOf(dynamic update)
    {
        // MSRC severity wins and is lowercased, so "Critical" becomes "critical". Otherwise the
        // first category whose name matches exactly decides.
        string? msrc = update.MsrcSeverity;
        if (!string.IsNullOrEmpty(msrc)) return msrc.ToLowerInvariant();
        dynamic categories = update.Categories;
        for (int i = 0; i < (int)categories.Count; i++)
        {
            string name = categories.Item(i).Name;
            if (name == "Security Updates") return "security";
            if (name == "Critical Updates") return "critical";
        }
        return "unspecified";
    }
}
