/*
 * Checks a file's Windows Authenticode signature with the WinVerifyTrust API and reports any
 * failure as a German message about an update file. Verify copies a WinTrustFileInfo holding the
 * path into unmanaged memory, points a WinTrustData at it, and runs the generic verify action
 * without any UI. A zero result is the only success. Known error codes get specific texts, and any
 * other code gets its hex value plus the system message. The unmanaged block and its marshalled
 * path string are released in finally on every path that allocated them.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace CalneFen.Desktop.Services;

internal static class AuthenticodeVerifier
{
    /// <summary>
    /// Values for the WINTRUST_DATA fields: no UI, no extra revocation checking requested, a file
    /// as the subject, no state kept between calls, and the execute UI context.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionIgnore = 0;
    private const uint WtdUiContextExecute = 0;

    /// <summary>
    /// Action identifier passed to WinVerifyTrust; it selects the generic Authenticode verification
    /// policy.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The return value is the verification status itself, and zero means trusted.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionId,
        ref WinTrustData pWinTrustData);

    /// <summary>
    /// Returns true only when WinVerifyTrust returns zero. errorMessage stays empty on success and
    /// is set on every false path.
    /// </summary>
    public static bool Verify(string filePath, out string errorMessage)
    {
        errorMessage = string.Empty;
        // Null, blank or missing paths are rejected before any unmanaged memory is allocated, so
        // finally has nothing to free.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            errorMessage = "Die Update-Datei wurde nicht gefunden.";
            return false;
        }

        var fileInfo = new WinTrustFileInfo(filePath);
        var filePointer = IntPtr.Zero;

        try
        {
            // The struct holds a string, so it is marshalled into its own native block. fDeleteOld
            // is false because freshly allocated memory holds no earlier structure to release.
            filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, filePointer, fDeleteOld: false);

            // With the ignore state action no state handle comes back, so no second WinVerifyTrust
            // call is needed to close one.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = filePointer,
                dwStateAction = WtdStateActionIgnore,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = 0,
                dwUIContext = WtdUiContextExecute
            };

            // No parent window is passed; dwUIChoice already suppresses any dialog.
            var result = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data);
            if (result == 0)
            {
                return true;
            }

            // In the fallback, the uint cast prints the negative status as eight unsigned hex
            // digits, and Win32Exception looks up the system text for that code.
            errorMessage = result switch
            {
                unchecked((int)0x800B0100) =>
                    "Die Updatedatei besitzt keine gültige Windows-Code-Signatur.",
                unchecked((int)0x800B0109) =>
                    "Das Herausgeberzertifikat der Updatedatei wird von Windows nicht als vertrauenswürdig eingestuft.",
                unchecked((int)0x80096010) =>
                    "Die digitale Signatur der Updatedatei stimmt nicht mit dem Dateiinhalt überein.",
                unchecked((int)0x800B0101) =>
                    "Das Signaturzertifikat ist abgelaufen oder noch nicht gültig und besitzt keinen ausreichend gültigen Zeitstempel.",
                _ => $"Windows hat die digitale Signatur des Updates abgelehnt (0x{(uint)result:X8}: {new System.ComponentModel.Win32Exception(result).Message})."
            };

            return false;
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or ExternalException or ArgumentException)
        {
            errorMessage = "Die Windows-Signaturprüfung konnte nicht ausgeführt werden: " + ex.Message;
            return false;
        }
        finally
        {
            if (filePointer != IntPtr.Zero)
            {
                try
                {
                    // DestroyStructure frees the native copy of the path string. It reads that
                    // pointer from the block, so it must run before FreeHGlobal releases the
                    // block.
                    Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
                }
                catch
                {
                    // The allocated memory is still released below.
                }

                Marshal.FreeHGlobal(filePointer);
            }
        }
    }

    /// <summary>
    /// Sequential layout must match the native field order, since WinVerifyTrust reads the fields
    /// by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            // cbStruct carries the marshalled size so the API knows which layout of the structure
            // it receives.
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            pcwszFilePath = filePath;
            hFile = IntPtr.Zero;
            pgKnownSubject = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA field by field. cbStruct, set from Marshal.SizeOf at the
    /// call site, tells the API how many fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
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
}
