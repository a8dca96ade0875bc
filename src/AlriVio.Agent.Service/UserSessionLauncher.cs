using System.Runtime.InteropServices;
using AlriVio.Agent.Common;
using AlriVio.Agent.Service.Remote;

namespace AlriVio.Agent.Service;

/// <summary>
/// Starts the tray (AlriVio.Agent.exe in the install root, one level above the service) in the
/// active console session. The service runs in session 0, so it takes the console user's token
/// and starts the tray with CreateProcessAsUser on that user's desktop and environment.
/// </summary>
public static class UserSessionLauncher
{
    private const uint NoSession = 0xFFFFFFFF;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    public static bool LaunchTrayInUserSession()
    {
        var trayPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "AlriVio.Agent.exe"));
        if (!File.Exists(trayPath))
        {
            Logger.Instance.Agent($"[TrayLaunch] Tray not found at {trayPath}");
            return false;
        }
        IntPtr token = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            var sessionId = SessionMonitor.WTSGetActiveConsoleSessionId();
            if (sessionId == NoSession || !WTSQueryUserToken(sessionId, out token))
            {
                Logger.Instance.Agent($"[TrayLaunch] No user token for console session {sessionId} (error {Marshal.GetLastWin32Error()})");
                return false;
            }
            CreateEnvironmentBlock(out environment, token, false);
            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(token, trayPath, null, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT,
                    environment, Path.GetDirectoryName(trayPath), ref startup, out var process))
            {
                Logger.Instance.Error($"[TrayLaunch] CreateProcessAsUser failed (error {Marshal.GetLastWin32Error()})");
                return false;
            }
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            Logger.Instance.Agent($"[TrayLaunch] Tray started in session {sessionId} (PID={process.dwProcessId})");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.Error($"[TrayLaunch] {ex.Message}");
            return false;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string? commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
