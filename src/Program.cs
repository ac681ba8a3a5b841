/*
 * Checks the one driver directory given as the sole argument and reports through the exit code
 * whether any file in a fixed set of driver files has a SHA256 signature. It returns 0 if one
 * does, 1 if none does or the check throws, and 2 for a wrong argument count. On 64-bit Windows,
 * WOW64 file system redirection is switched off around the check and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace CheckWindows10Drivers
{
    class Program
    {
        static readonly List<string> driverNames = new List<string> {
            "avgntflt.sys",
            "avipbb.sys",
            "avkmgr.sys",
            "avnetflt.sys",
            "avusbflt.sys"
        };


        #region Helper Functions


        /// <summary>
        /// GetNativeSystemInfo reports the machine's real architecture, so this is true on 64-bit
        /// Windows even when the process itself runs as 32-bit.
        /// </summary>
        static bool Is64Bit()
        {
            var sysInfo = new NativeMethods.SYSTEM_INFO();
            NativeMethods.GetNativeSystemInfo(ref sysInfo);

            return (sysInfo.processorArchitecture == NativeMethods.ProcessorArchitecture.AMD64 ||
                    sysInfo.processorArchitecture == NativeMethods.ProcessorArchitecture.IA32_ON_WIN64);
        }
        #endregion

        enum ExitCodes
        {
            Windows10DriversInstalled = 0,
            Windows10DriversNotInstalled = 1,
            InvalidCommandLine = 2
        }

        static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length >= 2)
            {
                Console.WriteLine("[Warning]\tInvalid command line");
                return (int)ExitCodes.InvalidCommandLine;
            }

            string pathToDriverDirectory = args[0];
            var is64bit = Is64Bit();
            IntPtr ptrOldFsValue = IntPtr.Zero;

            try
            {
                if (is64bit && !NativeMethods.Wow64DisableWow64FsRedirection(ref ptrOldFsValue))
                { 
                    Console.WriteLine("[Warning]\tCan't disable Wow64 file system redirection");
                }

                bool isInstalled = false;

                try
                {
                    // Any stops at the first file that is SHA256 signed. A file that is missing or
                    // has no readable signature throws, which ends the whole check before later
                    // files are tried, and it is reported below as not installed.
                    if (driverNames.Select(driver => Path.Combine(pathToDriverDirectory, driver)).Any(CertificateInfo.IsFileSha256Signed))
                        isInstalled = true;
                }
                catch (Exception pe)
                {
                    Console.WriteLine(pe.Message);
                    isInstalled = false;
                    Console.WriteLine("[Warning]\tCan't check drivers signature");
                }

                if(isInstalled)
                {
                    Console.WriteLine("[Info]\tWindows 10 Drivers are installed");
                    return (int)ExitCodes.Windows10DriversInstalled;
                }
                else
                {
                    Console.WriteLine("[Info]\tNo Windows 10 Drivers are installed");
                    return (int)ExitCodes.Windows10DriversNotInstalled;
                }
            }
            finally
            {
                // The revert runs after the return value has been chosen, so redirection is
                // restored on every exit path from the try block.
                if (is64bit && !NativeMethods.Wow64RevertWow64FsRedirection(ptrOldFsValue))
                {
                    Console.WriteLine("[Warning]\tCan't revert Wow64 file system redirection"); 
                }
            }
        }
    }
}
