/*
 * Polls a fixed set of Windows services on a timer and publishes a critical_service_stopped event
 * when a service last seen running or stopping is found stopped. Start records each installed
 * service's status as its first sample and fills the monitored list before creating the timer.
 * Check then compares each poll with the previous sample and stores the new one. Services that
 * cannot be read at Start are never polled.
 */
using System.ServiceProcess;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Monitors allowlist of critical Windows services for unexpected stops.
/// Internal sub-component of VssProtector.
/// </summary>
public sealed class ServiceHealthMonitor : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    /// <summary>
    /// These names are passed to ServiceController; Start drops any that cannot be read on this
    /// machine.
    /// </summary>
    private static readonly string[] CriticalServices = { "VSS", "swprv", "wbengine" };
    private readonly GuardEventBus _eventBus;
    private Timer? _timer;
    private volatile bool _disposed;
    /// <summary>
    /// Last status seen per service, written by Start and then by each timer callback.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ServiceControllerStatus> _lastState = new();
    /// <summary>
    /// Filled only in Start, before the timer exists, so Check reads it without locking.
    /// </summary>
    private readonly List<string> _monitored = new();

    public ServiceHealthMonitor(GuardEventBus eventBus)
    {
        _eventBus = eventBus;
    }

    public void Start()
    {
        foreach (var name in CriticalServices)
        {
            try
            {
                // Reading Status throws for a service that is not installed, which is how such
                // services are excluded.
                using (var svc = new ServiceController(name))
                {
                    _lastState[name] = svc.Status;
                    _monitored.Add(name);
                }
            }
            catch
            {
                Log.Agent($"ServiceHealthMonitor: {name} not installed — not monitored");
            }
        }

        // The first poll comes one interval after Start, not immediately, and then repeats at the
        // same interval.
        _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(Constants.GuardServiceHealthCheckSec), TimeSpan.FromSeconds(Constants.GuardServiceHealthCheckSec));
        Log.Agent("ServiceHealthMonitor: started, monitoring " + (_monitored.Count > 0 ? string.Join("/", _monitored) : "none"));
    }

    private void Check()
    {
        // A callback that starts after Dispose returns here without polling.
        if (_disposed) return;
        foreach (var name in _monitored)
        {
            try
            {
                using (var svc = new ServiceController(name))
                {
                    var current = svc.Status;
                    if (_lastState.TryGetValue(name, out var previous))
                    {
                        // A direct Running to Stopped change between two polls fires. Running
                        // to StopPending, seen as the last sample, fires on the next poll once the
                        // service reaches Stopped.
                        if ((previous == ServiceControllerStatus.Running || previous == ServiceControllerStatus.StopPending) && current == ServiceControllerStatus.Stopped)
                        {
                            Log.Agent($"ServiceHealthMonitor: critical service {name} stopped unexpectedly");
                            _eventBus.Publish(new GuardEvent
                            {
                                Source = "vss",
                                EventType = "critical_service_stopped",
                                BaseScore = 3,
                                Metadata = new System.Collections.Generic.Dictionary<string, string>
                                {
                                    ["serviceAffected"] = name,
                                    ["previousState"] = previous.ToString(),
                                    ["currentState"] = current.ToString(),
                                },
                            });
                        }
                    }
                    // Stored even when no event fires, so a Stopped to Stopped poll does not fire
                    // again; only a fresh Running or StopPending sample re-arms detection.
                    _lastState[name] = current;
                }
            }
            catch (Exception ex)
            {
                // A failure on one service is logged, and the loop goes on to the next.
                Log.Error($"ServiceHealthMonitor: failed to check {name}: " + ex.Message);
            }
        }
    }

    public void Stop()
    {
        // Stop disposes the timer without marking the monitor disposed.
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
