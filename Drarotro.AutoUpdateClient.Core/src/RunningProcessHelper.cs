/*
 * Inspects and controls running processes: it checks whether a file can be opened exclusively,
 * finds a process that has a given module or executable loaded and returns a display name for it,
 * and kills processes by executable name. IsModuleLoaded falls back to IsModuleLoadedByName when
 * no module match is found.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Drarotro.AutoUpdateClient.Core
{
    public static class RunningProcessHelper
    {
        public static bool IsFileLocked(string file)
        {
            FileInfo checkFile = new FileInfo(file);
            FileStream stream = null;
            try
            {
                // Opening with FileShare.None fails while any other handle is open on the file.
                // Any IOException, including the one raised for a missing file, is reported as
                // locked; other exceptions, such as access denied, propagate.
                stream = checkFile.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return false;
        }

        public static string IsModuleLoadedByName(string moduleName)
        {
            string procName = moduleName;
            // Only a lowercase ".exe" suffix is stripped, because GetProcessesByName expects the
            // name without an extension; for example "setup.exe" becomes "setup".
            if (procName.EndsWith(".exe"))
            {
                procName = procName.Replace(".exe", "");
            }

            Process[] processes = Process.GetProcessesByName(procName);
            foreach (var proc in processes)
            {
                // Returns for the first process whose properties can be read; a process that exits
                // or denies access is skipped, and an empty string means no process was found.
                try
                {
                    if (proc.MainWindowTitle.Length > 0)
                        return proc.MainWindowTitle;
                    else
                        return proc.ProcessName;
                }
                catch
                {
                    continue;
                }
            }

            return "";
        }

        public static string IsModuleLoaded(string moduleName, Process[] processes)
        {
            foreach (var proc in processes)
            {
                try
                {
                    // Reading Modules can throw for processes this code cannot inspect, so the
                    // catch skips them and moves on to the next process.
                    foreach (ProcessModule module in proc.Modules)
                    {
                        if (moduleName.Equals(module.ModuleName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (proc.MainWindowTitle.Length > 0)
                                return proc.MainWindowTitle;
                            else if (module.FileVersionInfo.ProductName.Length > 0)
                                return module.FileVersionInfo.ProductName;
                            else
                                return proc.ProcessName;
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return IsModuleLoadedByName(moduleName);
        }

        /// <summary>
        /// Kills every process whose name equals the given name after its last four characters
        /// are dropped.
        /// </summary>
        public static bool FindAndKillProcess(string name)
        {
            bool returnResult = false;
            // For example "notepad.exe" becomes "notepad"; a name shorter than four characters
            // makes Substring throw.
            name = name.Substring(0, name.Length - 4);

            foreach (Process clsProcess in Process.GetProcesses())
            {
                // Exact, case-insensitive name match; a failed Kill throws and
                // stops the loop.
                if (clsProcess.ProcessName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    clsProcess.Kill();
                    returnResult = true;
                }
            }

            return returnResult;
        }
    }
}
