/*
 * Checks the Authenticode signature of a file by filling WinTrustFileInfo, copying it into
 * unmanaged memory, pointing a WinTrustData at that block and handing it to WinVerifyTrust.
 * IsSecureAndValidExe joins folder and name and runs that check only for a file that exists. A
 * failed check is logged with the returned status in hexadecimal.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// Authenticode checks of the programs and installers the client starts.
    /// </summary>
    public static class AuthUtil
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuthUtil));

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: a signature valid under a trusted root.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Whether the file carries a valid Authenticode signature that chains to a trusted root
        /// (Windows' WinVerifyTrust, without UI).
        /// </summary>
        public static bool IsValidDigitalSignature(string path)
        {
            var fileInfo = new WinTrustFileInfo { FilePath = path };
            // Size is measured on the unmanaged layout, which the native structure needs in its
            // size field; it is set before the copy so that the copy carries it.
            fileInfo.Size = (uint)Marshal.SizeOf(fileInfo);
            IntPtr filePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(fileInfo));
            try
            {
                // false: the block is freshly allocated, so there is no earlier structure in it to
                // free.
                Marshal.StructureToPtr(fileInfo, filePointer, false);
                var data = new WinTrustData { File = filePointer };
                data.Size = (uint)Marshal.SizeOf(data);
                int result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, data);
                // Only 0 counts as valid; any other status is logged and gives false.
                if (result != 0)
                {
                    Log.WarnFormat("Signature of {0} not valid: 0x{1:X8}", path, result);
                }
                return result == 0;
            }
            finally
            {
                // DestroyStructure releases the unmanaged string StructureToPtr made for FilePath;
                // it must run before FreeCoTaskMem, while the block holding that pointer still
                // exists.
                Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(filePointer);
            }
        }

        /// <summary>
        /// Whether the program of that name is in the folder and validly signed.
        /// </summary>
        public static bool IsSecureAndValidExe(string exeName, string folder)
        {
            string path = System.IO.Path.Combine(folder, exeName);
            // A missing file returns false without calling WinVerifyTrust.
            return System.IO.File.Exists(path) && IsValidDigitalSignature(path);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public uint Size;
            public string FilePath;
            public IntPtr FileHandle = IntPtr.Zero;
            public IntPtr KnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SipClientData = IntPtr.Zero;
            public uint UiChoice = 2;           // WTD_UI_NONE
            public uint RevocationChecks = 0;   // WTD_REVOKE_NONE
            public uint UnionChoice = 1;        // WTD_CHOICE_FILE
            /// <summary>
            /// Points at the unmanaged WinTrustFileInfo block, which is freed once the check
            /// returns.
            /// </summary>
            public IntPtr File;
            public uint StateAction = 0;        // WTD_STATEACTION_IGNORE
            public IntPtr StateData = IntPtr.Zero;
            public string UrlReference = null;
            public uint ProvFlags = 0;
            public uint UiContext = 0;
            public IntPtr SignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, [In] WinTrustData data);
    }
}
