using System.ServiceProcess;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Live maintenance-window detection: reports whether the TrustedInstaller
/// service is running. The result is cached for 60s, and a positive result
/// keeps the window open for a further 5 minutes.
/// </summary>
public sealed class MaintenanceWindowProbe
{
    private readonly object _lock = new();
    private DateTime _cachedAt = DateTime.MinValue;
    private DateTime _graceUntil = DateTime.MinValue;
    private bool _cached;

    /// <summary>60s cache window, 5min post-window grace.</summary>
    public bool IsActive()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // The 5-minute grace takes precedence over the cache, so no probe runs while it lasts.
            if (now < _graceUntil) return true;
            if ((now - _cachedAt).TotalSeconds < 60) return _cached;
            _cached = Probe();
            _cachedAt = now;
            // Only a positive probe extends the grace period, so a negative result never shortens
            // an open window.
            if (_cached) _graceUntil = now.AddMinutes(5);
            return _cached;
        }
    }

    /// <summary>
    /// Any failure, such as the service being absent or the service manager being unreachable,
    /// counts as not in maintenance.
    /// </summary>
    private static bool Probe()
    {
        try
        {
            using var sc = new ServiceController("TrustedInstaller");
            if (sc.Status == ServiceControllerStatus.Running) return true;
        }
        catch { /* service absent or SCM unreachable → not active */ }
        return false;
    }
}
