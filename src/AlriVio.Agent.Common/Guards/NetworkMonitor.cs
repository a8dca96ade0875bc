/*
 * Polls the machine's TCP connection table every 30 seconds and publishes an unusual_port
 * GuardEvent for each established connection to a non-local remote address on a port in
 * SuspiciousPorts, deduplicated by port and remote address. When it is built with a
 * NetworkExfilDetector, it also runs a second timer that calls that detector's Evaluate once a
 * second with the current UTC time. Start creates both timers and Stop disposes them. Dispose sets
 * a flag that makes any later Check return at once, then stops the timers.
 */
using System.Net.NetworkInformation;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Network monitoring with signal emission.
/// Emits: unusual_port for established connections to suspicious remote ports.
/// Optionally drives the NetworkExfilDetector evaluation timer.
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    private static readonly Logger Log = Logger.Instance;
    private readonly GuardEventBus _eventBus;
    private System.Threading.Timer? _timer;
    private readonly NetworkExfilDetector? _exfil;
    private System.Threading.Timer? _exfilTimer;
    private volatile bool _disposed;

    /// <summary>
    /// Only the remote port of a connection is matched against this set; the local port is reported
    /// in the event metadata but never checked.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> SuspiciousPorts = new()
    {
        4444, 4445, 5555, 5556, 8888, 8889, 1337, 31337, 6666, 6667, 6668, 6669, 9001, 9030, 9050, 9051, 9150,
        3389 // RDP
    };

    private const int CheckIntervalSec = 30;
    /// <summary>
    /// Holds keys of the form port:{port}:{address}, so one remote endpoint alerts once even when
    /// several local sockets reach it; keys last only until the set grows past 200.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _alertedConnections = new();

    public NetworkMonitor(GuardEventBus eventBus, NetworkExfilDetector? exfil = null)
    {
        _eventBus = eventBus;
        _exfil = exfil;
    }

    public void Start()
    {
        _timer = new System.Threading.Timer(_ => Check(), null,
            TimeSpan.FromSeconds(CheckIntervalSec), TimeSpan.FromSeconds(CheckIntervalSec));
        // 1s cadence evaluator for NetworkExfilDetector rolling window.
        if (_exfil != null)
        {
            _exfilTimer = new System.Threading.Timer(_ =>
            {
                try { _exfil.Evaluate(DateTime.UtcNow); }
                catch { /* never let the timer thread die */ }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            Log.Agent("NetworkMonitor: exfil evaluate timer started (1s)");
        }
        Log.Agent("NetworkMonitor: started, checking connections every 30s");
    }

    private void Check()
    {
        if (_disposed) return;

        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var connections = properties.GetActiveTcpConnections();

            foreach (var conn in connections)
            {
                if (conn.State != TcpState.Established) continue;
                if (IsLocalAddress(conn.RemoteEndPoint.Address)) continue;

                var remotePort = conn.RemoteEndPoint.Port;
                if (!SuspiciousPorts.Contains(remotePort)) continue;

                var key = $"port:{remotePort}:{conn.RemoteEndPoint.Address}";
                if (!_alertedConnections.Add(key)) continue;

                _eventBus.Publish(new GuardEvent
                {
                    Source = "network",
                    EventType = "unusual_port",
                    BaseScore = 2,
                    AffectedFile = $"{conn.RemoteEndPoint.Address}:{remotePort}",
                    Metadata = new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["remoteAddress"] = conn.RemoteEndPoint.Address.ToString(),
                        ["remotePort"] = remotePort.ToString(),
                        ["localPort"] = conn.LocalEndPoint.Port.ToString(),
                    },
                });
            }

            // Clearing the whole set once it exceeds 200 keys bounds its size, but a connection
            // still open after the clear is reported again on the next check.
            if (_alertedConnections.Count > 200) _alertedConnections.Clear();
        }
        catch (Exception ex)
        {
            Log.Error("NetworkMonitor: check failed: " + ex.Message);
        }
    }

    private static bool IsLocalAddress(System.Net.IPAddress address)
    {
        if (System.Net.IPAddress.IsLoopback(address)) return true;
        var bytes = address.GetAddressBytes();
        if (bytes.Length == 4)
        {
            if (bytes[0] == 10) return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            if (bytes[0] == 169 && bytes[1] == 254) return true;
        }
        return false;
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        _exfilTimer?.Dispose();
        _exfilTimer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
