/*
 * Asks Windows, through WinVerifyTrust, whether it trusts a file's Authenticode signature, with no
 * UI and with revocation checked along the whole chain. IsTrusted copies the path and a
 * WINTRUST_FILE_INFO into unmanaged memory and points a WINTRUST_DATA at them. It then runs a
 * Verify call and a Close call on the same data, and frees both buffers in a finally block. Only a
 * zero result from the Verify call counts as trusted.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Checks Authenticode signatures through Windows' WinVerifyTrust.
/// </summary>
internal static class AuthenticodeTools
{
    /// <summary>
    /// Copied into a local before each call, since a readonly static field cannot be passed by ref.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFile;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public UIContext dwUIContext;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// True only when Windows trusts the file's signature, its whole certificate chain checked for
    /// revocation.
    /// </summary>
    public static bool IsTrusted(string fileName)
    {
        IntPtr filePath = Marshal.StringToHGlobalUni(fileName);
        IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        try
        {
            WINTRUST_FILE_INFO file = new WINTRUST_FILE_INFO();
            file.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            file.pcwszFilePath = filePath;
            // fDeleteOld is false because the buffer is fresh AllocHGlobal memory with no earlier
            // structure in it to free.
            Marshal.StructureToPtr(file, fileInfo, false);

            WINTRUST_DATA data = new WINTRUST_DATA();
            data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            data.dwUIChoice = UiChoice.NoUI;
            data.fdwRevocationChecks = RevocationCheckFlags.WholeChain;
            data.dwUnionChoice = UnionChoice.File;
            data.pFile = fileInfo;
            data.dwStateAction = StateAction.Verify;
            data.dwUIContext = UIContext.Execute;
            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // Any nonzero result makes IsTrusted return false, whether the signature is untrusted
            // or the call failed, for example on a missing file.
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // Close frees the state that Verify left in hWVTStateData.
            data.dwStateAction = StateAction.Close;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0;
        }
        finally
        {
            // Freed only after both calls, since data.pFile and the path pointer inside fileInfo
            // both point into these buffers.
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }
}
