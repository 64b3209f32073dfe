namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using Interfaces;

    /// <summary>
    /// The win32 API implementation
    /// </summary>
    public class Win32Api : IWin32Api
    {
        /// <summary>
        /// Nets the share add.
        /// </summary>
        /// <param name="strServer">The str server.</param>
        /// <param name="dwLevel">The dw level.</param>
        /// <param name="buf">The buf.</param>
        /// <param name="parmerr">The parmerr.</param>
        /// <returns>The result code of the share creation.</returns>
        public int NetShareAdd(string strServer, int dwLevel, IntPtr buf, IntPtr parmerr)
        {
            return NativeMethods.NetShareAdd(strServer, dwLevel, buf, parmerr);
        }

        /// <summary>
        /// Determines whether is windows xp.
        /// </summary>
        /// <returns>If is windows xp.</returns>
        public bool IsWindowsXP()
        {
            OperatingSystem os = Environment.OSVersion;
            // Major version 5 also includes Windows 2000 and Server 2003.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
        }

        /// <summary>
        /// Determines whether is windows vista.
        /// </summary>
        /// <returns>If is windows vista.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public bool IsWindowsVista()
        {
            // Determines whether or not the current operating system is at least the specified OS
            // see http://msdn.microsoft.com/library/bb773158
            // Note: The version numbers and enumerated values are defined in Vista SDK (Vista.h)
            bool isVistaSP1 = NativeMethods.IsOS(29 /* OS_SERVER2008 */);

            // Determine OS Version
            OperatingSystem os = Environment.OSVersion;

            // Windows 7 and later report 6.1 or higher, and Windows 8 and later fail the
            // major-version check of 6 here.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 0 && !isVistaSP1;
        }

        /// <summary>
        /// Determines whether the windows vista ou 7 (greater than)
        /// </summary>
        /// <returns> true if the operating system is Windows 7 or later</returns>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public bool IsWindows7OrGreater()
        {
            // Determine OS Version
            OperatingSystem os = Environment.OSVersion;

            return os.Platform == PlatformID.Win32NT && ((os.Version.Major == 6 && os.Version.Minor >= 1) || os.Version.Major > 6);
        }

        /// <summary>
        /// Installs the dot net fx3.
        /// </summary>
        /// <returns>If net fx 3 was installed.</returns>
        public bool InstallDotNetFx3()
        {
            bool returnValue;

            // Please note that 64bits machine requires that the command line is overridden from C:\Windows\system32 to C:\Windows\Sysnative
            // Therefore, Sysnative is declared as parte of the argument
            Process process = new Process
            {
                StartInfo = 
                    {
                        FileName = Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + "\\Sysnative\\dism.exe",
                        Arguments = "/online /enable-feature /featurename:NetFX3",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    }
            };

            process.Start();
            // The output is drained so dism cannot block on a full pipe. The loop ends when the
            // process closes its output.
            while (!process.StandardOutput.EndOfStream)
            {
                process.StandardOutput.ReadLine();
            }

            process.WaitForExit();

            // dism exits with 0 once the feature is enabled, or 3010 when that needs a restart.
            returnValue = process.ExitCode == 0 || process.ExitCode == 3010;
            return returnValue;
        }
    }
}
