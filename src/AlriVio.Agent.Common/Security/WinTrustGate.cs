/*
 * Checks Authenticode trust through wintrust.dll, either by the signature embedded in a file
 * (VerifyTrust) or by finding an installed catalog that lists the file's hash (IsCatalogSigned),
 * and reads the signer certificate's name and thumbprint through X509Certificate2. Both
 * verification paths build a native WINTRUST_DATA in unmanaged memory, call WinVerifyTrust once to
 * verify and once more to close the state it opened, and free every allocation in finally blocks.
 * The catalog path must acquire an admin context, hash the file, find the catalog and read its
 * path before it can verify, then releases those handles.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace AlriVio.Agent.Common.Security;

/// <summary>
/// P/Invoke wrapper for <c>WinVerifyTrust</c> (Authenticode) against a file path or a catalog
/// entry, plus thin <see cref="X509Certificate2"/> helpers that pull the signer's subject CN and
/// thumbprint out of signed binaries.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WinTrustGate : IWinTrustGate
{
    /// <summary>
    /// Shared instance; the class holds no instance state, so one object serves every caller.
    /// </summary>
    public static readonly WinTrustGate Instance = new();

    // WINTRUST_ACTION_GENERIC_VERIFY_V2 = {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Values written into WINTRUST_DATA: no UI, no flags in fdwRevocationChecks, a union choice
    /// telling WinVerifyTrust whether pFile points at a WINTRUST_FILE_INFO or a
    /// WINTRUST_CATALOG_INFO, and the verify and close state actions that each verification issues
    /// as a pair.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    /// <summary>
    /// Set as dwProvFlags on both verification paths.
    /// </summary>
    private const uint WTD_REVOCATION_CHECK_CHAIN = 0x40;

    /// <summary>
    /// Native layout for the file choice; cbStruct is set to the marshalled size, and with hFile
    /// and pgKnownSubject left zero only pcwszFilePath identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;

        /// <summary>
        /// Marshalled as a native wide string that StructureToPtr allocates and DestroyStructure
        /// later frees.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Native layout for the catalog choice, filled by WinVerifyTrustCatalog from what
    /// IsCatalogSigned gathers: the catalog path, the member tag, the member path, the computed
    /// hash with its length, and the admin context that found the catalog.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszCatalogFilePath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszMemberTag;        // file hash as uppercase hex
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszMemberFilePath;
        public IntPtr hMemberFile;           // NULL
        /// <summary>
        /// Points at the unmanaged hash buffer owned by IsCatalogSigned, which stays allocated
        /// until the verification call has returned.
        /// </summary>
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;      // NULL
        public IntPtr hCatAdmin;
    }

    /// <summary>
    /// Takes a pointer to WINTRUST_DATA already copied to unmanaged memory, so the state handle
    /// WinVerifyTrust writes back can be read with PtrToStructure; the action GUID goes by pointer
    /// through LPStruct, and a result of 0 means trust was established.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        IntPtr pWVTData);

    /// <summary>
    /// Called with "SHA256", so the hashes computed and matched against catalogs use that
    /// algorithm; a context obtained here must later go to CryptCATAdminReleaseContext.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext2", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(
        out IntPtr phCatAdmin,
        IntPtr pgSubsystem,
        [MarshalAs(UnmanagedType.LPWStr)] string? pwszHashAlgorithm,
        IntPtr pStrongHashPolicy,
        uint dwFlags);

    /// <summary>
    /// Used in two passes: with a zero buffer it reports the hash size in pcbHash, then with a
    /// buffer of that size it writes the hash.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminCalcHashFromFileHandle2", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(
        IntPtr hCatAdmin,
        IntPtr hFile,
        ref uint pcbHash,
        IntPtr pbHash,
        uint dwFlags);

    /// <summary>
    /// Returns zero when no installed catalog contains the hash; a zero previous-catalog argument
    /// starts the search at the first match, and a non-zero result is a catalog context released
    /// later through the admin handle.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminEnumCatalogFromHash", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(
        IntPtr hCatAdmin,
        IntPtr pbHash,
        uint cbHash,
        uint dwFlags,
        IntPtr phPrevCatInfo);

    /// <summary>
    /// Copies the catalog file path of a found catalog context into the fixed-size field of
    /// CATALOG_INFO.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATCatalogInfoFromContext", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(
        IntPtr hCatInfo,
        ref CATALOG_INFO psCatInfo,
        uint dwFlags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// The path arrives in a 260-character inline buffer, so ByValTStr with this SizeConst must
        /// match the native struct exactly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseCatalogContext", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(
        IntPtr hCatAdmin,
        IntPtr hCatInfo,
        uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseContext", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(
        IntPtr hCatAdmin,
        uint dwFlags);

    /// <summary>
    /// Returns the raw WinVerifyTrust status for the embedded signature, 0 when trusted; a nonzero
    /// code is passed through for the caller to interpret, unlike IsCatalogSigned, which reduces it
    /// to a bool.
    /// </summary>
    public int VerifyTrust(string filePath)
    {
        return WinVerifyTrustFile(filePath);
    }

    public string? ExtractSubjectCn(string filePath)
    {
        // CreateFromSignedFile reads the certificate from the file's embedded Authenticode
        // signature, so a file with none, such as a catalog-signed one, throws here; the
        // X509Certificate2 wrapper gives access to GetNameInfo, and forIssuer false selects the
        // signer's own subject.
        using var cert = new X509Certificate2(X509Certificate2
            .CreateFromSignedFile(filePath));
        return cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
    }

    public string? ExtractThumbprint(string filePath)
    {
        // Same certificate lookup as ExtractSubjectCn; Thumbprint is the uppercase hex SHA-1 hash
        // of the signer certificate.
        using var cert = new X509Certificate2(X509Certificate2
            .CreateFromSignedFile(filePath));
        return cert.Thumbprint;
    }

    // ---- Internal helpers --------------------------------------------

    /// <summary>
    /// Calls WinVerifyTrust with the file choice. State is closed before returning so we don't
    /// leak handles in batch test runs.
    /// </summary>
    private static int WinVerifyTrustFile(string filePath)
    {
        // Built in managed memory and then copied into pFileInfo, because WINTRUST_DATA can only
        // reference it by native address.
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        int fileInfoSize = Marshal.SizeOf<WINTRUST_FILE_INFO>();
        int dataSize = Marshal.SizeOf<WINTRUST_DATA>();
        // Both blocks are released in the finally whatever WinVerifyTrust returns.
        IntPtr pFileInfo = Marshal.AllocHGlobal(fileInfoSize);
        IntPtr pData = Marshal.AllocHGlobal(dataSize);

        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, fDeleteOld: false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)dataSize,
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN,
                dwUIContext = 0,
            };

            Marshal.StructureToPtr(data, pData, fDeleteOld: false);

            // rc is the verification result kept for return; this call also stores a state handle
            // in the native copy of WINTRUST_DATA, not in the managed data variable.
            int rc = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

            // Always close state - WinVerifyTrust keeps WVT state alive otherwise.
            data.hWVTStateData = Marshal.PtrToStructure<WINTRUST_DATA>(pData).hWVTStateData;
            // Reusing the same state handle with the close action makes WinVerifyTrust release
            // that state.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            // fDeleteOld is true so the earlier marshalled copy is released before it is
            // overwritten; hWVTStateData is copied back from native memory into data above.
            Marshal.StructureToPtr(data, pData, fDeleteOld: true);
            // The close call's own result is discarded, so the method reports only the
            // verification outcome.
            WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

            return rc;
        }
        finally
        {
            // DestroyStructure frees native memory the marshaller allocated inside each block,
            // such as the file-path string, before FreeHGlobal releases the blocks; errors there
            // are swallowed so both blocks are still freed.
            try { Marshal.DestroyStructure<WINTRUST_DATA>(pData); } catch { }
            try { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfo); } catch { }
            Marshal.FreeHGlobal(pData);
            Marshal.FreeHGlobal(pFileInfo);
        }
    }

    // ---- Catalog-signed binary support ----

    /// <summary>
    /// Calls WinVerifyTrust with the catalog choice for a member file listed in the given
    /// catalog. State is closed before returning, as in <see cref="WinVerifyTrustFile"/>.
    /// </summary>
    private static int WinVerifyTrustCatalog(
        IntPtr hCatAdmin,
        string catalogFilePath,
        string memberTag,
        string memberFilePath,
        IntPtr fileHash,
        uint fileHashSize)
    {
        // Mirrors WinVerifyTrustFile with the catalog union choice; the hash pointer and admin
        // context are borrowed from IsCatalogSigned and are not freed here.
        var catalogInfo = new WINTRUST_CATALOG_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
            dwCatalogVersion = 0,
            pcwszCatalogFilePath = catalogFilePath,
            pcwszMemberTag = memberTag,
            pcwszMemberFilePath = memberFilePath,
            hMemberFile = IntPtr.Zero,
            pbCalculatedFileHash = fileHash,
            cbCalculatedFileHash = fileHashSize,
            pcCatalogContext = IntPtr.Zero,
            hCatAdmin = hCatAdmin
        };

        int catalogInfoSize = Marshal.SizeOf<WINTRUST_CATALOG_INFO>();
        int dataSize = Marshal.SizeOf<WINTRUST_DATA>();
        IntPtr pCatalogInfo = Marshal.AllocHGlobal(catalogInfoSize);
        IntPtr pData = Marshal.AllocHGlobal(dataSize);

        try
        {
            Marshal.StructureToPtr(catalogInfo, pCatalogInfo, fDeleteOld: false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)dataSize,
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_CATALOG,
                pFile = pCatalogInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN,
                dwUIContext = 0,
            };

            Marshal.StructureToPtr(data, pData, fDeleteOld: false);

            // Same verify-then-close pair as the file path: rc is kept, the state handle is read
            // back from native memory, and the close call's result is ignored.
            int rc = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

            data.hWVTStateData = Marshal.PtrToStructure<WINTRUST_DATA>(pData).hWVTStateData;
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(data, pData, fDeleteOld: true);
            WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);

            return rc;
        }
        finally
        {
            try { Marshal.DestroyStructure<WINTRUST_DATA>(pData); } catch { }
            // Frees the three marshalled path strings inside the catalog info before the block
            // itself; the caller's hash buffer is left alone.
            try { Marshal.DestroyStructure<WINTRUST_CATALOG_INFO>(pCatalogInfo); } catch { }
            Marshal.FreeHGlobal(pData);
            Marshal.FreeHGlobal(pCatalogInfo);
        }
    }

    /// <summary>
    /// Managed mirror of the native WINTRUST_DATA that both verification paths marshal; field order
    /// and types must match the native struct, and pFile carries whichever info struct
    /// dwUnionChoice names, because the native field is a union.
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

    /// <summary>
    /// Returns true only when an installed catalog lists this file's SHA-256 hash and
    /// WinVerifyTrust accepts that catalog entry with status 0; every failed step, and any
    /// exception such as a missing or unreadable file, returns false. The three handles start at
    /// zero so the finally releases only what was actually obtained.
    /// </summary>
    public bool IsCatalogSigned(string filePath)
    {
        IntPtr hCatAdmin = IntPtr.Zero;
        IntPtr hCatInfo = IntPtr.Zero;
        IntPtr pHash = IntPtr.Zero;

        try
        {
            // 1) Acquire a catalog admin context using SHA256.
            if (!CryptCATAdminAcquireContext2(out hCatAdmin, IntPtr.Zero,
                "SHA256", IntPtr.Zero, 0))
            {
                return false;
            }

            // 2) Compute the file hash (2-pass: size → hash), opening the file with shared access.
            uint cbHash = 0;
            // Opened with read, write and delete sharing so a file that another process holds open
            // can still be hashed; the hash is complete before the handle is disposed, which is
            // why DangerousGetHandle is used only inside this block.
            using (var hFile = File.OpenHandle(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, hFile.DangerousGetHandle(), ref cbHash, IntPtr.Zero, 0);
                // The first pass only sizes the buffer; a size of zero means no hash can be
                // produced, and nothing has been allocated yet.
                if (cbHash == 0) return false;

                pHash = Marshal.AllocHGlobal((int)cbHash);
                if (!CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, hFile.DangerousGetHandle(), ref cbHash, pHash, 0))
                {
                    return false;
                }
            }

            // 3) Find a catalog containing this hash.
            hCatInfo = CryptCATAdminEnumCatalogFromHash(hCatAdmin, pHash, cbHash, 0, IntPtr.Zero);
            if (hCatInfo == IntPtr.Zero)
            {
                return false; // not catalog-signed
            }

            // 4) Read CATALOG_INFO — wszCatalogFile field (260-TCHAR fixed array).
            var catInfoInit = new CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>(),
            };
            // cbStruct was set before the call so the API knows the struct size; on success
            // wszCatalogFile holds the catalog path passed on to verification.
            if (!CryptCATCatalogInfoFromContext(hCatInfo, ref catInfoInit, 0))
            {
                return false;
            }

            // 5) Member tag = the file hash as uppercase hex.
            string memberTag = HashToHex(pHash, (int)cbHash);

            // 6) WinVerifyTrust with WTD_CHOICE_CATALOG.
            int rc = WinVerifyTrustCatalog(
                hCatAdmin,
                catInfoInit.wszCatalogFile,
                memberTag,
                filePath,
                pHash,
                cbHash);
            return rc == 0; // S_OK
        }
        catch
        {
            // fail-closed
            return false;
        }
        finally
        {
            // The catalog context is released through the admin context, so it goes first and only
            // when both were obtained; the hash buffer is freed last because the verification
            // helper only borrowed it.
            if (hCatInfo != IntPtr.Zero && hCatAdmin != IntPtr.Zero)
            {
                CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
            }
            if (hCatAdmin != IntPtr.Zero)
            {
                CryptCATAdminReleaseContext(hCatAdmin, 0);
            }
            if (pHash != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pHash);
            }
        }
    }

    /// <summary>
    /// Turns the unmanaged hash into the member tag; for example the bytes 0xAB, 0x01 give "AB01",
    /// uppercase as Convert.ToHexString always produces.
    /// </summary>
    private static string HashToHex(IntPtr buf, int len)
    {
        byte[] v = new byte[len];
        Marshal.Copy(buf, v, 0, len);
        return Convert.ToHexString(v);  // uppercase
    }
}
