/*
 * Exports an EFS-encrypted file in its raw encrypted form through the Win32 raw-EFS API and
 * returns the whole export as one byte array, or null on any failure. The file is opened with
 * OpenEncryptedFileRawW, ReadEncryptedFileRaw pushes chunks into a callback that appends them to a
 * list, and the raw context is always closed in the outer finally.
 */
using System.Runtime.InteropServices;
using AlriVio.Agent.Common;

namespace AlriVio.BackupEngine.Pipeline;

public static class EfsReader
{
    private static readonly Logger Log = Logger.Instance;

    public static byte[]? ReadEncryptedFile(string filePath)
    {
        IntPtr context = IntPtr.Zero;
        try
        {
            // Flags 0 opens the file for export (read) rather than import.
            var rc = NtfsInterop.OpenEncryptedFileRawW(filePath, 0, out context);
            if (rc != 0)
            {
                Log.Error($"[EFS] OpenEncryptedFileRaw failed for {filePath}: error {rc}");
                return null;
            }

            var data = new List<byte>();

            // Each chunk is copied out of native memory before returning, because the pointer is
            // only valid during the callback. Returning 0 tells the API to keep sending data.
            NtfsInterop.ExportCallback cb = (pbData, pvCallbackContext, ulLength) =>
            {
                if (ulLength > 0)
                {
                    var buf = new byte[ulLength];
                    Marshal.Copy(pbData, buf, 0, (int)ulLength);
                    data.AddRange(buf);
                }
                return 0; // ERROR_SUCCESS
            };

            // The GCHandle holds the delegate for the whole native call so it is not collected
            // while native code may still invoke it.
            var gchandle = GCHandle.Alloc(cb);
            try
            {
                rc = NtfsInterop.ReadEncryptedFileRaw(cb, IntPtr.Zero, context);
                if (rc != 0)
                {
                    Log.Error($"[EFS] ReadEncryptedFileRaw failed for {filePath}: error {rc}");
                    return null;
                }
            }
            finally
            {
                gchandle.Free();
            }

            // The entire raw export is held in memory before being returned.
            return data.ToArray();
        }
        catch (Exception ex)
        {
            Log.Error($"[EFS] Exception reading {filePath}: {ex.Message}");
            return null;
        }
        finally
        {
            if (context != IntPtr.Zero)
                NtfsInterop.CloseEncryptedFileRaw(context);
        }
    }
}
