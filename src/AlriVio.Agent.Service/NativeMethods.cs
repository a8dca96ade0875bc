/*
 * Declares the Win32 GetSystemMetrics call from user32 for use within this assembly.
 */
using System.Runtime.InteropServices;

namespace AlriVio.Agent.Service
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);
    }
}
