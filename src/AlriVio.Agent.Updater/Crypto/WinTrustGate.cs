/*
 * Checks a downloaded file's Authenticode signature through WinVerifyTrust and reads the signer
 * certificate's common name. VerifyTrust copies a file-info struct and a trust-data struct into
 * unmanaged memory, calls WinVerifyTrust once to verify and once to close the verification state,
 * then frees both blocks. The raw status code goes back to the caller. IWinTrustGate lets callers
 * swap in a fake, and Instance is a shared instance.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlriVio.Agent.Updater.Crypto;

/// <summary>
/// Wraps <c>WinVerifyTrust</c> to check the Authenticode signature of a
/// downloaded installer, and reads the signer's subject name.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WinTrustGate : IWinTrustGate
{
    /// <summary>
    /// Flags written into WINTRUST_DATA: no UI, file-based subject, a verify call followed by a
    /// close call, and chain revocation checking in the provider flags.
    /// </summary>
    private const uint WTD_UI_NONE = 0x0002;
    private const uint WTD_REVOKE_NONE = 0x00000000;
    private const uint WTD_CHOICE_FILE = 0x00000001;
    private const uint WTD_STATEACTION_VERIFY = 0x00000001;
    private const uint WTD_STATEACTION_CLOSE = 0x00000002;
    private const uint WTD_REVOCATION_CHECK_CHAIN = 0x00000040;

    /// <summary>
    /// Policy GUID passed to both WinVerifyTrust calls.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        IntPtr pWVTData);

    /// <summary>
    /// Sequential layout must match the native struct field for field; reordering or removing a
    /// field shifts every offset WinVerifyTrust reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Returns the WinVerifyTrust status unchanged; zero means the signature verified, any other
    /// value is an error code for the caller to judge.
    /// </summary>
    public int VerifyTrust(string filePath)
        => WinVerifyTrustFile(filePath);

    public string ExtractSubjectCn(string filePath)
    {
        // Throws if the file carries no Authenticode signature.
        var signerCert = X509Certificate.CreateFromSignedFile(filePath);
        using var cert2 = new X509Certificate2(signerCert);
        return cert2.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
    }

    private static int WinVerifyTrustFile(string filePath)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // Both structs go to unmanaged memory because WINTRUST_DATA holds a raw pointer to the
        // file info.
        var fileInfoSize = Marshal.SizeOf<WINTRUST_FILE_INFO>();
        var dataSize = Marshal.SizeOf<WINTRUST_DATA>();

        var fileInfoPtr = Marshal.AllocHGlobal(fileInfoSize);
        var dataPtr = Marshal.AllocHGlobal(dataSize);

        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)dataSize,
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN,
                dwUIContext = 0
            };

            Marshal.StructureToPtr(data, dataPtr, false);

            // The verify call writes a state handle into the unmanaged copy of the data struct.
            var result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, dataPtr);

            // That handle is read back and sent with the close action, releasing the verification
            // state; the close call's status is ignored.
            data.hWVTStateData = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr).hWVTStateData;
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(data, dataPtr, true);
            WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, dataPtr);

            return result;
        }
        finally
        {
            // DestroyStructure frees the marshalled path string; failures are swallowed so both
            // FreeHGlobal calls still run.
            try { Marshal.DestroyStructure<WINTRUST_DATA>(dataPtr); } catch { }
            try { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr); } catch { }
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Process-wide singleton — the gate is stateless, so one instance serves
    /// every caller.
    /// </summary>
    public static readonly WinTrustGate Instance = new();
}

/// <summary>
/// Seam over the P/Invoke shim so callers can substitute a fake trust check.
/// </summary>
internal interface IWinTrustGate
{
    int VerifyTrust(string filePath);
    string ExtractSubjectCn(string filePath);
}
