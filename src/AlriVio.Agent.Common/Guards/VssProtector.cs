/*
 * Starts three watchers that share one event bus: a process-start watcher, the shadow-copy count
 * monitor and the service health monitor. VssProtector also reports their combined status. Each
 * watcher is started in its own try/catch, so one failing leaves the others running and its own
 * field null. The status strings are derived from those fields on every read.
 */
using System.Management;
using System.ServiceProcess;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Main VSS (Volume Shadow Copy) protection facade.
/// Combines process-start watching, shadow copy count monitoring and critical service health monitoring.
/// </summary>
public sealed class VssProtector : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    private readonly GuardEventBus _eventBus;
    private ProcessStartWatcher? _processWatcher;
    private ShadowCopyMonitor? _shadowMonitor;
    private ServiceHealthMonitor? _serviceMonitor;
    private volatile bool _disposed;

    public string ProcessWatcherStatus => (_processWatcher?.IsRunning ?? false) ? "ok" : "failed";
    /// <summary>
    /// Non-null means ShadowCopyMonitor.Start did not throw. Its WMI query catches its own errors,
    /// so this reads ok even when the baseline query failed.
    /// </summary>
    public string ShadowMonitorStatus => _shadowMonitor != null ? "ok" : "failed";
    public string ServiceMonitorStatus => _serviceMonitor != null ? "ok" : "failed";

    public string OverallStatus
    {
        get
        {
            // All three ok gives ok. Shadow monitoring alone still running gives degraded. Without
            // shadow monitoring the result is failed, whatever the other two report.
            if (ProcessWatcherStatus == "ok" && ShadowMonitorStatus == "ok" && ServiceMonitorStatus == "ok")
                return "ok";
            if (ShadowMonitorStatus == "ok")
                return "degraded";
            return "failed";
        }
    }

    public VssProtector(GuardEventBus eventBus)
    {
        _eventBus = eventBus;
    }

    public void Start()
    {
        try
        {
            _processWatcher = new ProcessStartWatcher(_eventBus);
            _processWatcher.Start();
        }
        catch (Exception ex)
        {
            Log.Error("VssProtector: ProcessStartWatcher failed to start: " + ex.Message);
            _processWatcher = null;
        }

        try
        {
            _shadowMonitor = new ShadowCopyMonitor(_eventBus);
            _shadowMonitor.Start();
        }
        catch (Exception ex)
        {
            Log.Error("VssProtector: ShadowCopyMonitor failed to start: " + ex.Message);
            _shadowMonitor = null;
        }

        try
        {
            _serviceMonitor = new ServiceHealthMonitor(_eventBus);
            _serviceMonitor.Start();
        }
        catch (Exception ex)
        {
            Log.Error("VssProtector: ServiceHealthMonitor failed to start: " + ex.Message);
            _serviceMonitor = null;
        }

        Log.Agent($"VssProtector: started — process={ProcessWatcherStatus}, shadow={ShadowMonitorStatus}, service={ServiceMonitorStatus}");
    }

    /// <summary>
    /// Stop leaves the child objects in place, so ShadowMonitorStatus and ServiceMonitorStatus keep
    /// reading ok afterwards.
    /// </summary>
    public void Stop()
    {
        _processWatcher?.Stop();
        _shadowMonitor?.Stop();
        _serviceMonitor?.Stop();
        Log.Agent("VssProtector: stopped");
    }

    /// <summary>
    /// Disposes the children directly without Stop's log line. The flag makes repeated calls return
    /// immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _processWatcher?.Dispose();
        _shadowMonitor?.Dispose();
        _serviceMonitor?.Dispose();
    }
}
