using System.Runtime.InteropServices;

namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// Enables named privileges (e.g. SeTakeOwnershipPrivilege) in the current process token through
/// advapi32. True only when every privilege was enabled; false when one is not held by the token
/// or the call fails (no advapi32 off Windows).
/// </summary>
public static class TokenPrivileges
{
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x0002;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;

    // Pack 4: the native LUID is two 32-bit halves, so it starts right after PrivilegeCount.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll,
        ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static bool EnableForCurrentProcess(params string[] privileges)
    {
        IntPtr token = IntPtr.Zero;
        try
        {
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            if (!OpenProcessToken(self.Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) return false;
            var all = true;
            foreach (var name in privileges)
            {
                if (!LookupPrivilegeValue(null, name, out var luid)) { all = false; continue; }
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // AdjustTokenPrivileges succeeds even when the token lacks the privilege; that case is
                // reported through the last error.
                if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                    || Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                    all = false;
            }
            return all;
        }
        catch (Exception) { return false; }
        finally
        {
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }
}
