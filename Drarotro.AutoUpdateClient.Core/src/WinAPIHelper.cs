using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Drarotro.AutoUpdateClient.Core
{
	/// <summary>
	/// this class contains info about windows directories
	/// </summary>
	public static class WinAPIHelper
	{
		/// <summary>
		/// returns the windows directory
		/// </summary>
		public static string WindowsDirectory
		{
			// Uses the windir variable first and falls back to the Win32 call only when reading
			// the environment is not permitted.
			get
			{
				try
				{
					return Environment.GetEnvironmentVariable("windir");
				}
				catch (SecurityException)
				{
					// MAX_PATH (260) characters is the buffer size passed to GetWindowsDirectory.
					StringBuilder windowsDirectory = new StringBuilder((int)MAX_PATH);
					GetWindowsDirectory(windowsDirectory, MAX_PATH);

					return windowsDirectory.ToString();
				}
			}
		}

		/// <summary>
		/// returns the program files directory (based on the OS version, 32 or 64 bits)
		/// </summary>
		public static string ProgramFilesDirectory
		{
			get
			{
				// A 64-bit process (8-byte pointers), or a 32-bit process on 64-bit Windows where
				// PROCESSOR_ARCHITEW6432 is set, gets the x86 Program Files folder; only 32-bit
				// Windows uses ProgramFiles.
				if (8 == IntPtr.Size
					|| (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
				{
					return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				}

				return Environment.GetEnvironmentVariable("ProgramFiles");
			}
		}

        /// <summary>
        /// returns the common files directory (based on the OS version, 32 or 64 bits)
        /// </summary>
        public static string CommonFiles
        {
            get
            {
                // Unlike ProgramFilesDirectory, this follows the bitness of the running process.
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            }
        }

		/// <summary>
		/// returns the system dir
		/// </summary>
		public static string SystemDirectory
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.System);
			}
		}

        /// <summary>
        /// Returns the windows temporary files directory
        /// </summary>
        public static string WindowsTempFolder
        {
            get
            {
                // Per-user temp path of the account running the process, taken from TMP or TEMP.
                return System.IO.Path.GetTempPath();
            }
        }

		#region Unsafe Methods
		const uint MAX_PATH = 260;
		[DllImport("kernel32", SetLastError = true)]
		static extern uint GetWindowsDirectory(StringBuilder buffer, uint length);
		#endregion Unsafe Methods
	}
}
