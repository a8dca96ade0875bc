/*
 * Polls Windows Terminal Services every 2 seconds and turns session changes into events. Start
 * stores the console session id and the count of active sessions other than session 0 as a
 * baseline, then starts a timer whose Poll compares fresh readings against them. Stop and Dispose
 * end the timer.
 */
using System;
using System.Runtime.InteropServices;
using AlriVio.Agent.Common;

namespace AlriVio.Agent.Service.Remote
{
    /// <summary>
    /// Monitors Windows session state: console switches, user logins
    /// (more active sessions) and logouts (active sessions dropping to zero).
    /// </summary>
    public class SessionMonitor : IDisposable
    {
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(
            IntPtr hServer, int reserved, int version,
            ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Sequential Ansi layout, with the station name marshaled as LPStr, matches the ANSI form
        /// of the native session-info struct that WTSEnumerateSessions fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive, WTSConnected, WTSConnectQuery, WTSShadow,
            WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit
        }

        private readonly Logger _log = Logger.Instance;

        private System.Threading.Timer? _timer;
        private uint _lastConsoleSession;
        private int _lastActiveSessionCount;
        private bool _disposed;
        private const int POLL_INTERVAL_MS = 2000;

        public event Action<uint>? OnUserLogin;
        public event Action<uint>? OnUserLogout;
        public event Action? OnConsoleSwitched;

        public void Start()
        {
            _lastConsoleSession = WTSGetActiveConsoleSessionId();
            _lastActiveSessionCount = CountActiveSessions();
            _log.Agent($"[SessionMonitor] Started: console={_lastConsoleSession} activeSessions={_lastActiveSessionCount}");

            _timer = new System.Threading.Timer(
                Poll, null, POLL_INTERVAL_MS, POLL_INTERVAL_MS);
        }

        public void Stop()
        {
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll(object? state)
        {
            try
            {
                var newConsole = WTSGetActiveConsoleSessionId();
                var newCount = CountActiveSessions();

                // The console check and the count check are independent, so one poll can raise
                // both OnConsoleSwitched and a login or logout event.
                if (newConsole != _lastConsoleSession)
                {
                    _log.Agent($"[SessionMonitor] Console switched: {_lastConsoleSession} → {newConsole}");
                    _lastConsoleSession = newConsole;
                    OnConsoleSwitched?.Invoke();
                }

                // Example: a baseline of 1 and a new count of 2 raise OnUserLogin with the current
                // console session id, not the id of the session that appeared.
                if (newCount > _lastActiveSessionCount)
                {
                    _log.Agent($"[SessionMonitor] User login detected: sessions {_lastActiveSessionCount} → {newCount}");
                    _lastActiveSessionCount = newCount;
                    OnUserLogin?.Invoke(newConsole);
                }
                else if (newCount < _lastActiveSessionCount)
                {
                    _log.Agent($"[SessionMonitor] User logout detected: sessions {_lastActiveSessionCount} → {newCount}");
                    _lastActiveSessionCount = newCount;
                    // A drop from 2 to 1 only updates the baseline; only a drop to 0 raises
                    // OnUserLogout.
                    if (newCount == 0)
                        OnUserLogout?.Invoke(newConsole);
                }
                else
                {
                    _lastActiveSessionCount = newCount;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those thrown by event handlers, are logged and swallowed,
                // so the timer keeps firing on schedule.
                _log.Agent("[SessionMonitor] Poll error: " + ex.Message);
            }
        }

        public int CountActiveSessions()
        {
            return CountActiveInteractiveSessions();
        }

        /// <summary>
        /// Count sessions other than session 0 whose WTS state is Active.
        /// </summary>
        public static int CountActiveInteractiveSessions()
        {
            int count = 0;
            IntPtr pSessions = IntPtr.Zero;
            int sessionCount = 0;
            // IntPtr.Zero names the local server and the version must be 1; if the call fails,
            // nothing is counted and 0 is returned.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pSessions, ref sessionCount))
            {
                int structSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < sessionCount; i++)
                {
                    // Entries sit back to back, so entry i is i struct sizes past the buffer
                    // start; e.g. sessions 0 Active, 1 Active and 2 Disconnected count as 1.
                    var si = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessions + i * structSize);
                    if (si.SessionId > 0 && si.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        count++;
                }
                // The native buffer is freed only after every entry has been copied into managed
                // structs.
                WTSFreeMemory(pSessions);
            }
            return count;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
