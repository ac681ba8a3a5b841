/*
 * Declares the Win32 structures and P/Invoke signatures the program uses. The kernel32 calls read
 * the native processor architecture and turn WOW64 file system redirection off and back on. The
 * crypt32 calls open a file's embedded signature and copy it out as an encoded message. The
 * message and store handles that CryptQueryObject returns must be closed by the caller with
 * CryptMsgClose and CertCloseStore.
 */
using System;
using System.Runtime.InteropServices;


namespace CheckWindows10Drivers
{
    class NativeMethods
    {
        internal enum ProcessorArchitecture : ushort
        {
            AMD64 = 9,
            IA32_ON_WIN64 = 10
        }


        /// <summary>
        /// Sequential layout keeps field order and sizes matching the native SYSTEM_INFO, so
        /// GetNativeSystemInfo can fill it directly; the IntPtr fields stay pointer-sized in both
        /// 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ProcessorArchitecture processorArchitecture;
            /// <summary>
            /// Padding that follows the architecture code in the native struct; removing it would
            /// shift every later field.
            /// </summary>
            ushort reserved;
            public uint pageSize;
            public IntPtr minimumApplicationAddress;
            public IntPtr maximumApplicationAddress;
            public IntPtr activeProcessorMask;
            public uint numberOfProcessors;
            public uint processorType;
            public uint allocationGranularity;
            public ushort processorLevel;
            public ushort processorRevision;
        }


        #region CryptoApi wrapper for Portable Executable (PE) files

        /// <summary>
        /// File
        /// </summary>
        internal const int CERT_QUERY_OBJECT_FILE = 1;
        #endregion


        #region Kernel32.dll wrapper

        /// <summary>
        /// Writes an opaque previous-state value into ptr, which must be kept and later passed to
        /// Wow64RevertWow64FsRedirection.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
        internal static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection", SetLastError = true)]
        internal static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        #endregion


        #region Crypt32.dll wrapper

        /// <summary>
        /// The path is always marshalled as a wide string, whatever CharSet.Auto would choose,
        /// because the file object type takes a wide-character path.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptQueryObject", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CryptQueryObject(
            [In] int dwObjectType,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pvObject,
            [In] int dwExpectedContentTypeFlags,
            [In] int dwExpectedFormatTypeFlags,
            [In] int dwFlags,
            [In][Out] ref int pdwMsgAndCertEncodingType,
            [In][Out] ref int pdwContentType,
            [In][Out] ref int pdwFormatType,
            [In][Out] ref IntPtr phCertStore,
            [In][Out] ref IntPtr phMsg,
            [In][Out] ref IntPtr ppvContext);


        /// <summary>
        /// A call with a null buffer only sets pcbData to the size needed; a second call with a
        /// buffer of that size copies the data.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptMsgGetParam", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CryptMsgGetParam(
            [In] IntPtr hCryptMsg,
            [In] int dwParamType,
            [In] int dwIndex,
            [In][Out] byte[] pvData,
            [In][Out] ref int pcbData);


        [DllImport("crypt32.dll", EntryPoint = "CryptMsgClose", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CryptMsgClose(
            [In] IntPtr hCryptMsg);


        [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CertCloseStore(
            [In] IntPtr hCertStore,
            [In] int dwFlags);
        #endregion
    }
}
