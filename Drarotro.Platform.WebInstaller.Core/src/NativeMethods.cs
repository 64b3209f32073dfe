namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;
    using System.Text;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// All the API calls we use.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Windows message.
        /// </summary>
        public const int WmnclButtonDown = 0xA1;

        /// <summary>
        /// Windows message
        /// </summary>
        public const int Htcaption = 0x2;

        /// <summary>
        /// Installshield language ID for PT
        /// </summary>
        public const string Iscultpt = "0816";

        /// <summary>
        /// Installshield language ID for BR
        /// </summary>
        public const string Iscultbr = "0416";

        /// <summary>
        /// Installshield language ID for EN
        /// </summary>
        public const string Isculten = "0009";

        /// <summary>
        /// Installshield language ID for ES
        /// </summary>
        public const string Iscultes = "040a";

        /// <summary>
        /// Installshield language ID for FR
        /// </summary>
        public const string Iscultfr = "040c";

        /// <summary>
        /// There are no more files.
        /// </summary>
        private const int ErrorNoMoreFiles = 0x12;

        /// <summary>
        /// Sends a message
        /// </summary>
        /// <param name="hWnd">Windows handle.</param>
        /// <param name="msg">The message.</param>
        /// <param name="wParam">w param</param>
        /// <param name="lParam">l param</param>
        /// <returns>return if succeded.</returns>
        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(int hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Releses a capture
        /// </summary>
        /// <returns>a bool with the success status.</returns>
        [DllImport("user32.dll")]
        internal static extern bool ReleaseCapture();

        /// <summary>
        /// Sends a message
        /// </summary>
        /// <param name="hWnd">A window handle.</param>
        /// <param name="msg">The message.</param>
        /// <param name="w">w param</param>
        /// <param name="l">l param</param>
        /// <returns>return a integer</returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Gets a value associated with a particular application, on a Windows
        /// based platform.
        /// </summary>
        /// <param name="lpAppName">name of the application.</param>
        /// <param name="lpKeyName">Name of the entry to read.</param>
        /// <param name="lpDefault">The default values.</param>
        /// <param name="lpReturnValue">The return values.</param>
        /// <param name="nSize">The number of size.</param>
        /// <param name="lpFilename">The name of the file.</param>
        /// <returns>Returns the number of characters copied to the buffer, 
        /// not including the terminating null character.</returns>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnValue, int nSize, string lpFilename);

        /// <summary>
        /// Creates the tool help32 snapshot.
        /// </summary>
        /// <param name="flags">The flags.</param>
        /// <param name="id">The id.</param>
        /// <returns>The handle of the snapshot.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeSnapshotHandle CreateToolhelp32Snapshot(SnapshotFlags flags, uint id);

        /// <summary>
        /// Processes the32 first.
        /// </summary>
        /// <param name="hSnapshot">The handle of the snapshot.</param>
        /// <param name="lppe">The process to find.</param>
        /// <returns>If the method was ok.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32First(SafeSnapshotHandle hSnapshot, ref PROCESSENTRY32 lppe);
        
        /// <summary>
        /// Processes the32 next.
        /// </summary>
        /// <param name="hSnapshot">The handle of the snapshot.</param>
        /// <param name="lppe">The process to find.</param>
        /// <returns>If the method was ok.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32Next(SafeSnapshotHandle hSnapshot, ref PROCESSENTRY32 lppe);

        /// <summary>
        /// Finds the window.
        /// </summary>
        /// <param name="lpClassName">Name of the class.</param>
        /// <param name="lpWindowName">Name of the window.</param>
        /// <returns>And IntPtr representing the window handler.</returns>
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Shows a window in the foreground.
        /// </summary>
        /// <param name="hWnd">The IntPtr window handle.</param>
        /// <returns>if the method went ok.</returns>
        [DllImport("USER32.DLL")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Shares a network resource.
        /// </summary>
        /// <param name="strServer">The name of the server.</param>
        /// <param name="dwLevel">The level.</param>
        /// <param name="buf">The shared resource to add. This buffer holds a structure of the format in unmanaged memory.</param>
        /// <param name="parmerr">An optional pointer to a DWORD value that receives the index of the first member of the information structure that caused the function to fail. If this parameter is NULL, no index is returned if the function fails.</param>
        /// <returns>
        /// If the function succeeds, the return value is NERR_Success.
        /// If the function fails, the return value is a system error code.
        /// </returns>
        [DllImport("Netapi32.dll")]
        internal static extern int NetShareAdd(
            [MarshalAs(UnmanagedType.LPWStr)]
            string strServer, 
            int dwLevel, 
            IntPtr buf, 
            IntPtr parmerr);

        /// <summary>
        /// Determines whether the specified OS is o S.
        /// </summary>
        /// <param name="os">The OS.</param>
        /// <returns>If we can confirm the os version.</returns>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        internal static extern bool IsOS(int os);

        /// <summary>
        /// Parents the process id.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <returns>The parent id process.</returns>
        internal static int ParentProcessId(this Process process)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            return ParentProcessId(process.Id);
        }

        /// <summary>
        /// Parents the process id.
        /// </summary>
        /// <param name="id">Integer(32) process id.</param>
        /// <returns>The parent process id.</returns>
        internal static int ParentProcessId(int id)
        {
            PROCESSENTRY32 entry = default(PROCESSENTRY32);
            // dwSize must be set before Process32First, or the call fails.
            entry.dwSize = (uint) Marshal.SizeOf(typeof(PROCESSENTRY32));

            // The snapshot lists every process on the system, so the loop must search it for the
            // requested id.
            using (SafeSnapshotHandle snapshot = CreateToolhelp32Snapshot(SnapshotFlags.Process, (uint)id))
            {
                // An invalid handle is reported using the last Win32 error, through the
                // parameterless Win32Exception.
                if (snapshot.IsInvalid)
                {
                    throw new Win32Exception();
                }

                if (!Process32First(snapshot, ref entry))
                {
                    int err = Marshal.GetLastWin32Error();
                    // An empty snapshot gives -1 rather than an exception.
                    if (err == ErrorNoMoreFiles)
                    {
                        // There were no records.
                        return -1;
                    }

                    throw new Win32Exception(err);
                }

                // Each entry is compared until a match is found. When Process32Next returns false,
                // the id was not found and the method falls through to -1.
                do
                {
                    if (entry.th32ProcessID == id)
                    {
                        return (int)entry.th32ParentProcessID;
                    }
                }
                while (Process32Next(snapshot, ref entry));
            }

            // -1 means the id was not in the snapshot, for example because the process already
            // exited.
            return -1;
        }

        /// <summary>
        /// Enumeration type for the controlling what's in the snapshot.
        /// </summary>
        [Flags]
        private enum SnapshotFlags : uint
        {
            /// <summary>
            /// Includes all heaps of the process specified in th32ProcessID in the snapshot.
            /// </summary>
            HeapList = 0x00000001,

            /// <summary>
            /// Includes all processes in the system in the snapshot.
            /// </summary>
            Process = 0x00000002,

            /// <summary>
            /// Includes all threads in the system in the snapshot.
            /// </summary>
            Thread = 0x00000004,

            /// <summary>
            /// Includes all modules of the process specified in th32ProcessID in the snapshot.
            /// </summary>
            Module = 0x00000008,

            /// <summary>
            /// Includes all 32-bit modules of the process specified in th32ProcessID in the snapshot when called from a 64-bit process.
            /// </summary>
            Module32 = 0x00000010,

            /// <summary>
            /// Includes all processes and threads in the system, plus the heaps and modules of the process specified in th32ProcessID.
            /// </summary>
            All = (HeapList | Process | Thread | Module),

            /// <summary>
            /// Indicates that the snapshot handle is to be inheritable.
            /// </summary>
            Inherit = 0x80000000,

            /// <summary>
            /// When taking a snapshot of a process other than the current one, 
            /// prevents the heaps in the snapshot from being marked as DEBUG_HEAP_NO_SERIALIZE.
            /// This flag has no effect on a snapshot of the current process.
            /// </summary>
            NoHeaps = 0x40000000
        }

        /// <summary>
        /// Represents the structure PROCESSENTRY32.
        /// </summary>
        private struct PROCESSENTRY32
        {
            /// <summary>
            /// Determines the size.
            /// </summary>
            internal uint dwSize;

            /// <summary>
            /// This member is no longer used and is always set to zero. 
            /// </summary>
            internal uint cntUsage;

            /// <summary>
            /// The process identifier.
            /// </summary>
            internal uint th32ProcessID;

            /// <summary>
            /// This member is no longer used and is always set to zero.
            /// </summary>
            internal IntPtr th32DefaultHeapID;

            /// <summary>
            /// This member is no longer used and is always set to zero.
            /// </summary>
            internal uint th32ModuleID;

            /// <summary>
            /// The number of execution threads started by the process.
            /// </summary>
            internal uint cntThreads;

            /// <summary>
            /// The identifier of the process that created this process (its parent process).
            /// </summary>
            internal uint th32ParentProcessID;

            /// <summary>
            /// The base priority of any threads created by this process.
            /// </summary>
            internal int pcPriClassBase;

            /// <summary>
            /// This member is no longer used, and is always set to zero.
            /// </summary>
            internal uint dwFlags;

            /// <summary>
            /// The path of the executable file for the process.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string szExeFile;
        }

        /// <summary>
        /// Snapshot handle
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [HostProtection(SecurityAction.LinkDemand, MayLeakOnAbort = true)]
        internal sealed class SafeSnapshotHandle : SafeHandleMinusOneIsInvalid
        {
            /// <summary>
            /// Closes the handle.
            /// </summary>
            /// <param name="handle">The handle value.</param>
            /// <returns>If the close was ok.</returns>
            [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, 
                SetLastError = true)]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            private static extern bool CloseHandle(IntPtr handle);

            /// <summary>
            /// Initializes a new instance of the SafeSnapshotHandle class.
            /// </summary>
            internal SafeSnapshotHandle()
                : base(true)
            {
            }

            /// <summary>
            /// Initializes a new instance of the SafeSnapshotHandle class.
            /// </summary>
            /// <param name="handle">the handle.</param>
            [SecurityCritical]
            internal SafeSnapshotHandle(IntPtr handle)
                : base(true)
            {
                // Used when a raw handle is wrapped by hand. The parameterless constructor is
                // needed for P/Invoke marshalling.
                this.SetHandle(handle);
            }

            /// <summary>
            /// When overridden in a derived class, executes the code required 
            /// to free the handle.
            /// </summary>
            /// <returns>
            /// Returns if handle was released.
            /// </returns>
            protected override bool ReleaseHandle()
            {
                // Runs once when the handle is disposed or finalized. It must not throw.
                return CloseHandle(this.handle);
            }
        }

        /// <summary>
        /// Enumeration with share types.
        /// <para>
        /// Implementation based on Win32Api Messages
        /// </para>
        /// </summary>
        internal enum ShareType : uint
        {
            /// <summary>
            /// Disk drive.
            /// </summary>
            Stypedisktree = 0x00000000,

            /// <summary>
            /// Printer queue.
            /// </summary>
            Stypeprintq = 0x00000001,

            /// <summary>
            /// Communications device.
            /// </summary>
            Stypedevice = 0x00000002,

            /// <summary>
            /// Interprocess communication (IPC).
            /// </summary>
            Stypeipc = 0x00000003,

            /// <summary>
            /// Special share types.
            /// </summary>
            Stypespecial = 0x80000000,
        }

        /// <summary>
        /// SHARE_INFO_502 structure stores information about shared resources.
        /// Used to get a SHARE_INFO_502 struc from native code.
        /// <para>
        /// Implementation based on Win32Api Messages
        /// </para>
        /// </summary>
        internal struct ShareInfo502
        {
            /// <summary>
            /// The shared resource's network name.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string shi502netname;

            /// <summary>
            /// Resource type.
            /// </summary>
            internal uint shi502type;

            /// <summary>
            /// Comment associated with the resource.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string shi502remark;

            /// <summary>
            /// Permissions granted to users connecting to the resource.
            /// </summary>
            internal int shi502permissions;

            /// <summary>
            /// Maximum number of concurrent connections that the resource can accept. 
            /// </summary>
            internal int shi502maxuses;

            /// <summary>
            /// Number of current connections to the resource.
            /// </summary>
            internal int shi502currentuses;

            /// <summary>
            /// Local path for the shared resource.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string shi502path;

            /// <summary>
            /// Share's password. 
            /// </summary>
            internal IntPtr shi502passwd;

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            internal int shi502reserved;

            /// <summary>
            /// Security descriptor for the shared resource.
            /// </summary>
            internal IntPtr shi502securitydescriptor;
        }
    }
}
