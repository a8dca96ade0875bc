/*
 * Declares the Win32 entry points and constants that let the backup read NTFS data that ordinary
 * file streams miss: alternate data streams through FindFirstStreamW and FindNextStreamW,
 * encrypted files as raw exports through an open, callback-driven read and close sequence, sparse
 * files through allocated-range queries, and whole disks or volumes through raw handles in image
 * mode. Every handle or context here is a bare IntPtr, so callers must pair each open with its
 * matching close.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlriVio.BackupEngine.Pipeline;

/// <summary>
/// Consolidated P/Invoke declarations and constants for NTFS-specific operations:
/// ADS enumeration, EFS raw reads, sparse file detection, and volume bitmap.
/// </summary>
internal static class NtfsInterop
{
    // --- ADS enumeration ---

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_STREAM_DATA
    {
        public long StreamSize;

        /// <summary>
        /// The name is an inline fixed-size buffer, so marshalling copies UTF-16 characters up to
        /// the first null; Windows returns names in the ":name:$DATA" form.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string StreamName;
    }

    /// <summary>
    /// On failure this returns INVALID_HANDLE_VALUE, not IntPtr.Zero, so check it against the field
    /// at the end of the class.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr FindFirstStreamW(
        string lpFileName,
        int InfoLevel,
        out WIN32_FIND_STREAM_DATA lpFindStreamData,
        int dwFlags);

    /// <summary>
    /// Returns false both at the end of the list and on error; Marshal.GetLastWin32Error tells them
    /// apart, which is why SetLastError is on.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool FindNextStreamW(
        IntPtr hFindStream,
        out WIN32_FIND_STREAM_DATA lpFindStreamData);

    [DllImport("kernel32.dll")]
    public static extern bool FindClose(IntPtr hFindFile);

    // --- EFS raw read ---

    public delegate int ExportCallback(IntPtr pbData, IntPtr pvCallbackContext, uint ulLength);

    /// <summary>
    /// Returns a Win32 error code, where 0 means success, instead of a bool; the context it hands
    /// back must reach CloseEncryptedFileRaw.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int OpenEncryptedFileRawW(
        string lpFileName,
        int ulFlags,
        out IntPtr pvContext);

    /// <summary>
    /// Native code calls the callback repeatedly with chunks of the export, so the delegate must
    /// stay referenced until this call returns or the garbage collector may free it.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int ReadEncryptedFileRaw(
        ExportCallback pfExportCallback,
        IntPtr pvCallbackContext,
        IntPtr pvContext);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern void CloseEncryptedFileRaw(IntPtr pvContext);

    // --- Sparse file: detection via attributes ---

    public const int FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
    public const int FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;
    /// <summary>
    /// These are bit flags, tested by masking them against a file's attribute value.
    /// </summary>
    public const int FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;

    // --- Sparse file: allocated ranges via DeviceIoControl ---

    public const uint FSCTL_QUERY_ALLOCATED_RANGES = 0x000940CF;
    public const uint FSCTL_SET_SPARSE = 0x000900C4;

    [StructLayout(LayoutKind.Sequential)]
    public struct FILE_ALLOCATED_RANGE_BUFFER
    {
        public long FileOffset;
        public long Length;
    }

    /// <summary>
    /// Sizes are in bytes, with 16 per range, so lpBytesReturned 48 means three ranges were filled.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(
        IntPtr hDevice,
        uint dwIoControlCode,
        ref FILE_ALLOCATED_RANGE_BUFFER lpInBuffer,
        int nInBufferSize,
        [Out] FILE_ALLOCATED_RANGE_BUFFER[] lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    // --- Block device access: DeviceIoControl with raw handles (for IMAGE mode) ---

    public const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
    public const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
    public const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;

    /// <summary>
    /// An untyped overload for IOCTLs whose buffers the caller allocates and parses.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(
        IntPtr hDevice,
        uint dwIoControlCode,
        IntPtr lpInBuffer,
        int nInBufferSize,
        IntPtr lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(
        IntPtr hFile,
        byte[] lpBuffer,
        uint nNumberOfBytesToRead,
        out uint lpNumberOfBytesRead,
        IntPtr lpOverlapped);

    /// <summary>Moves a raw handle's read position (dwMoveMethod 0 = from the start).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

    /// <summary>PARTITION_INFORMATION_EX.PartitionStyle of a GPT disk (MBR is 0, RAW 2).</summary>
    public const int PARTITION_STYLE_GPT = 1;

    /// <summary>
    /// The -1 sentinel that CreateFileW and FindFirstStreamW return on failure.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);
}
