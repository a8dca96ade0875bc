/*
 * Counts Win32_ShadowCopy instances on a timer and publishes vss_all_deleted or
 * vss_partial_deleted when the count falls below a baseline. Start takes the first count as the
 * baseline. Each Check raises the baseline when more copies appear and never lowers it.
 * _lastReportedCount makes a given drop publish once rather than on every poll. A failed WMI query
 * yields -1, which Check ignores.
 */
using System.Management;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Periodically counts Volume Shadow Copies and compares against a baseline.
/// A sudden drop in shadow copy count is a strong signal of ransomware (vssadmin delete).
/// Uses WMI Win32_ShadowCopy queries every 30 seconds.
/// Emits vss_all_deleted or vss_partial_deleted events.
/// </summary>
public sealed class ShadowCopyMonitor : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    private readonly GuardEventBus _eventBus;
    private Timer? _timer;
    private volatile bool _disposed;

    /// <summary>
    /// -1 means there is no baseline yet. A failed query at Start leaves it there, and the first
    /// successful poll then sets it, because any count exceeds -1.
    /// </summary>
    private volatile int _baselineCount = -1;
    private volatile int _lastReportedCount = -1;

    /// <summary>
    /// Returns the baseline, the highest count observed since Start, not the latest polled value.
    /// </summary>
    public int CurrentCount => _baselineCount;

    public ShadowCopyMonitor(GuardEventBus eventBus)
    {
        _eventBus = eventBus;
    }

    public void Start()
    {
        _baselineCount = QueryShadowCopyCount();
        _lastReportedCount = _baselineCount;
        Log.Agent($"ShadowCopyMonitor: baseline shadow copy count = {_baselineCount}");

        _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(Constants.GuardShadowCountCheckSec), TimeSpan.FromSeconds(Constants.GuardShadowCountCheckSec));
    }

    private void Check()
    {
        if (_disposed) return;
        try
        {
            int currentCount = QueryShadowCopyCount();
            if (currentCount < 0) return;

            // Worked example with a baseline of 5. A poll of 3 is below _lastReportedCount 5, so
            // vss_partial_deleted fires and 3 is remembered. Another poll of 3 fires nothing. A
            // later poll of 0 fires vss_all_deleted, because the baseline is still 5.
            if (_baselineCount >= 0 && currentCount < _baselineCount)
            {
                // Only report when count decreases below what we've already reported
                if (currentCount < _lastReportedCount)
                {
                    _lastReportedCount = currentCount;

                    if (currentCount == 0 && _baselineCount > 0)
                    {
                        Log.Agent($"ShadowCopyMonitor: ALL shadow copies deleted ({_baselineCount} -> 0)");
                        _eventBus.Publish(new GuardEvent
                        {
                            Source = "vss",
                            EventType = "vss_all_deleted",
                            BaseScore = 5,
                            SystemAttributed = true,
                            Metadata = new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["shadowCountBefore"] = _baselineCount.ToString(),
                                ["shadowCountAfter"] = "0",
                            },
                        });
                    }
                    else
                    {
                        Log.Agent($"ShadowCopyMonitor: shadow copies partially deleted ({_baselineCount} -> {currentCount})");
                        _eventBus.Publish(new GuardEvent
                        {
                            Source = "vss",
                            EventType = "vss_partial_deleted",
                            BaseScore = 2,
                            Metadata = new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["shadowCountBefore"] = _baselineCount.ToString(),
                                ["shadowCountAfter"] = currentCount.ToString(),
                            },
                        });
                    }
                }
            }

            // Update baseline upward (new shadow copies created is normal/administrative)
            if (currentCount > _baselineCount)
            {
                _baselineCount = currentCount;
            }

            // Reset lastReportedCount when at or above baseline
            if (currentCount >= _baselineCount)
            {
                // _lastReportedCount only resets once the count is back at the baseline. With a
                // baseline of 5, a drop to 0, then a recovery to 2, then a fall to 1 publishes
                // nothing for the last step.
                _lastReportedCount = currentCount;
            }
        }
        catch (Exception ex)
        {
            Log.Error("ShadowCopyMonitor.Check failed: " + ex.Message);
        }
    }

    private static int QueryShadowCopyCount()
    {
        try
        {
            using ManagementObjectSearcher searcher = new("SELECT ID FROM Win32_ShadowCopy");
            // Only the number of returned instances is used; the selected ID values are never
            // read.
            return searcher.Get().Count;
        }
        catch (Exception ex)
        {
            Log.Error("ShadowCopyMonitor: WMI query failed: " + ex.Message);
            // -1 marks a failed query so Check can tell it apart from a genuine count of zero.
            return -1;
        }
    }

    public void Stop()
    {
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
