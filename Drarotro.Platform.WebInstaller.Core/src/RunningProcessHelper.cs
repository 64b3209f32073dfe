namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Static class for checking all the modules associated with a module and
    /// kill's the that is running.
    /// </summary>
    public static class RunningProcessHelper
    {
        /// <summary>
        /// Verifies if any process that is associated with one module 
        /// is running.
        /// </summary>
        /// <param name="modulesConfig">Config file with modules.</param>
        /// <returns>returns a collection with the modules related and running.
        /// </returns>
        public static Collection<string> RunningModulesList(XContainer modulesConfig)
        {
            if (modulesConfig == null)
            {
                throw new ArgumentNullException("modulesConfig");
            }

            string moduleName = string.Empty;
            // Each shutdownApp element holds a module file name, compared without regard to case.
            List<string> modulesList = modulesConfig.Descendants("shutdownApp").Select(x => x.Value).ToList();
            Collection<string> runningModules = new Collection<string>();

            foreach (var process in Process.GetProcesses())
            {
                // Reading the modules of system or other-bitness processes throws, and such
                // processes are skipped.
                try
                {
                    foreach (ProcessModule module in process.Modules)
                    {
                        foreach (var fileName in modulesList)
                        {
                            // The reset is needed because the name is rebuilt for each file name
                            // that matches.
                            moduleName = string.Empty;
                            if (fileName.Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase))
                            {
                                // The display name prefers the window title, then the product
                                // name, then the process name. For example, "Sales (erp.exe)".
                                if (process.MainWindowTitle.Length > 0)
                                {
                                    moduleName = process.MainWindowTitle;
                                }
                                else if (module.FileVersionInfo.ProductName.Length > 0)
                                {
                                    moduleName = module.FileVersionInfo.ProductName;
                                }
                                else
                                {
                                    moduleName = process.ProcessName;
                                }

                                moduleName += " (" + fileName + ")";
                                // The same name is added only once, even when several processes or
                                // modules match.
                                if (!runningModules.Contains(moduleName))
                                {
                                    runningModules.Add(moduleName);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Don't do anything, simply go to the next process.
                }
            }

            return runningModules;
        }

        /// <summary>
        /// Kills every running process that is associated with one module.
        /// </summary>
        /// <param name="modulesConfig">> config file with modules.</param>
        public static void KillModulesList(XContainer modulesConfig)
        {
            if (modulesConfig == null)
            {
                throw new ArgumentNullException("modulesConfig");
            }

            List<string> modulesList = modulesConfig.Descendants("shutdownApp").Select(x => x.Value).ToList();
            foreach (var process in Process.GetProcesses())
            {
                foreach (string fileName in modulesList)
                {
                    try
                    {
                        // The last four characters are dropped, assuming a ".exe"-style extension.
                        // For example, "erp.exe" matches any process whose name starts with "erp",
                        // including "erpsync". Names shorter than four characters throw and are
                        // skipped.
                        if (process.ProcessName.StartsWith(fileName.Substring(0, fileName.Length - 4), StringComparison.OrdinalIgnoreCase))
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                        // Don't do anything, simply go to the next process.
                    }
                }
            }
        }
    }
}
