/*
 * Starts a program inside other users' interactive sessions by using the logon token of each
 * session's explorer process. LaunchToAllLoggedOnUsers opens that token, duplicates it into a
 * primary token and passes it to Launch. Launch calls CreateProcessAsUser on the winsta0\default
 * desktop and releases the returned handles at once. Token handles are closed in finally blocks,
 * innermost first. Any failure throws out of the loop, so later sessions are not reached.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Drarotro.Hesiod.Core
{
    /// <summary>
    /// Starts programs in the desktop session of a given user token (CreateProcessAsUser).
    /// </summary>
    public static class ProcessAsUser
    {
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        /// <summary>
        /// CreateProcessAsUser accepts only a primary token, so explorer's token is duplicated with
        /// this type.
        /// </summary>
        private const int TokenPrimary = 1;
        /// <summary>
        /// A console program gets a new console of its own instead of sharing the caller's.
        /// </summary>
        private const uint CREATE_NEW_CONSOLE = 0x10;

        /// <summary>
        /// Field order and types mirror the Win32 STARTUPINFOW layout and must not change; Unicode
        /// matches the W entry point that the import selects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Runs the command line on the interactive desktop as the token's user, without waiting.
        /// </summary>
        public static void Launch(string commandLine, IntPtr token)
        {
            STARTUPINFO startupInfo = new STARTUPINFO();
            startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            // Names the interactive window station and its default desktop, so the window appears
            // to the signed-in user.
            startupInfo.lpDesktop = @"winsta0\default";
            PROCESS_INFORMATION processInfo;

            // With no application name, the program is the first token of commandLine. A null
            // environment and a null directory give the child the caller's environment block and
            // current directory.
            if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_NEW_CONSOLE,
                IntPtr.Zero, null, ref startupInfo, out processInfo))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Closing these handles only drops this process's references; the child keeps running
            // and is never waited for.
            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
        }

        /// <summary>
        /// Starts the program for every logged-on user, found by their explorer processes, with
        /// that user's token. Unless multiple instances are allowed, a session that already runs
        /// processName is skipped.
        /// </summary>
        public static void LaunchToAllLoggedOnUsers(string fileName, string processName, bool allowMultipleInstances)
        {
            foreach (Process explorer in Process.GetProcessesByName("explorer"))
            {
                // When multiple instances are allowed, a session with two explorer processes gets
                // two launches.
                if (!allowMultipleInstances
                    && Array.Exists(Process.GetProcessesByName(processName), p => p.SessionId == explorer.SessionId))
                    continue;

                IntPtr userToken, primaryToken;
                if (!OpenProcessToken(explorer.Handle, TOKEN_ALL_ACCESS, out userToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                        throw new Exception(Properties.Resources.RES_UnableToDuplicateToken);
                    try
                    {
                        // The quotes keep a path that contains spaces from being split into a
                        // program name and arguments.
                        Launch("\"" + fileName + "\"", primaryToken);
                    }
                    finally
                    {
                        CloseHandle(primaryToken);
                    }
                }
                finally
                {
                    CloseHandle(userToken);
                }
            }
        }
    }
}
