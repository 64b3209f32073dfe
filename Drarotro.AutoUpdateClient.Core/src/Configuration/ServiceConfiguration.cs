using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Log;
using System;
using Drarotro.Hesiod.Core.Registry;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace Drarotro.AutoUpdateClient.Core.Configuration
{
    /// <summary>
    /// This class contains all configuration for the client
    /// </summary>
    [Serializable]
    public class ServiceConfiguration
    {
        /// <summary>
        /// Only these three defaults hold when an instance is created directly; the others are set
        /// by Load on failure.
        /// </summary>
        public ServiceConfiguration()
        {
            ScheduleConfig = new ScheduleConfiguration();
            BindingAddress = string.Empty;
            AllowRemoteUninstallations = true;
        }

        /// <summary>
        /// Returns the persisted configuration, or on any load failure fills this instance with
        /// defaults and returns it.
        /// </summary>
        public ServiceConfiguration Load()
        {
            try
            {
                var tmpConfig = PersistenceHelper.LoadServiceConfiguration();

                // Older saved configurations may lack cleanup settings; a default object avoids
                // null checks later.
                if (tmpConfig.CleanHistoryConfig == null)
                {
                    tmpConfig.CleanHistoryConfig = new CleanHistoryConfiguration();
                }

                return tmpConfig;
            }
            catch (Exception ex)
            {
                LogHandler.Trace("Ixriren Deployment Center Client v3.0", "", Properties.Resources.RES_DefaultConfigs + " | " + ex.StackTrace, LogHandler.LogImportance.Quiet);

                /// If the configuration was not available, create a default one
                IsActive = true;
                // Defaults: port 8010, a schedule that runs every minute between 01:00 and 23:00,
                // cleanup off with 30-day limits, and a service timeout of 5.
                ServicePort = 8010;
                MaximumWaitPeriod = 60;
                NumberOfReservedPorts = 99;
                ScheduleConfig = new ScheduleConfiguration();
                ScheduleConfig.RecurrenceCalendar = new Hesiod.Core.RecurrenceCalendar.DailyRecurrence();
                ScheduleConfig.RecurrenceCalendar.DailyRecurrenceType = Hesiod.Core.RecurrenceCalendar.DailyRecurrenceType.EveryMinutes;
                ScheduleConfig.RecurrenceCalendar.DailyRecurrenceInterval = 1;
                ScheduleConfig.RecurrenceCalendar.DailyRecurrenceStartTime = TimeSpan.FromHours(1);
                ScheduleConfig.RecurrenceCalendar.DailyRecurrenceEndTime = TimeSpan.FromHours(23);
                CleanHistoryConfig = new CleanHistoryConfiguration();
                CleanHistoryConfig.AutomaticClean = false;
                CleanHistoryConfig.CleanDownloads = false;
                CleanHistoryConfig.CleanHistory = false;
                CleanHistoryConfig.DownloadLimit = 30;
                CleanHistoryConfig.HistoryLimit = 30;
                ServiceTimeout = 5;
                UseFQDN = false;

                return this;
            }
        }

        /// <summary>
        /// Saves the argument, not this instance.
        /// </summary>
        public void Save(ServiceConfiguration svcConfig)
        {
            PersistenceHelper.SaveServiceConfiguration(svcConfig);
        }

        /// <summary>
        /// Number of reserved ports free for thread pool use. This value only has effect
        ///	if the listener threads is a pool thread.
        /// </summary>
        public int NumberOfReservedPorts { get; set; }

        /// <summary>
        /// Tells the service is active or inactive
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Service listening port
        /// </summary>
        public long ServicePort { get; set; }

        /// <summary>
        /// Maximum wait period (in milliseconds) for a connected client
        /// </summary>
        public long MaximumWaitPeriod { get; set; }

        /// <summary>
        /// Agent configuration scheduler
        /// </summary>
        public ScheduleConfiguration ScheduleConfig { get; set; }

        /// <summary>
        /// History and downloads cleanup configuration
        /// </summary>
        public CleanHistoryConfiguration CleanHistoryConfig { get; set; }

        /// <summary>
        /// Service binding address, can be "0.0.0.0" (all), localhost, or other interface
        /// </summary>
        public string BindingAddress { get; set; }

        /// <summary>
        /// Timeout for the service response to the server request.
        /// </summary>
        public int ServiceTimeout { get; set; }

        /// <summary>
        /// Website used to install apps in Client PC
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Allow remote uninstallations
        /// </summary>
        public bool AllowRemoteUninstallations { get; set; }

        /// <summary>
        /// Use Apps Publisher Fully Qualified Domain Name
        /// </summary>
        public bool UseFQDN { get; set; }

        /// <summary>
        /// Impersonate installation
        /// </summary>
        public bool ImpersonateInstallation { get; set; }

        /// <summary>
        /// Executes the history/download clean
        /// </summary>/// 
        public void ExecuteHistoryClean(bool throwErrors)
        {
            // Deletes log files older than HistoryLimit days and download patch folders older than
            // DownloadLimit days; errors are logged and rethrown only when throwErrors is set.
            try
            {
                // get the installation dir
                var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath);

                // get install directory
                var autoUpdateDir = (string)regKey.GetValue("ProductInstallDir") + "\\AutoUpdateClient";

                if (this.CleanHistoryConfig.CleanHistory)
                {
                    string[] files = Directory.GetFiles(autoUpdateDir + @"\Configuration\Logs");
                    DateTime limitDate;

                    // Reading the time once gives every comparison the same cutoff, e.g. a limit
                    // of 30 on 10 March gives 8 February at the same hour.
                    var now = DateTime.Now;    //guardar a data antes de comparar
                    limitDate = now.AddDays(0 - this.CleanHistoryConfig.HistoryLimit);
                    foreach (string d in files)
                    {
                        if (File.GetCreationTime(d) < limitDate)
                        {
                            File.Delete(d);
                        }
                    }
                }

                if (this.CleanHistoryConfig.CleanDownloads)
                {
                    string dirName = autoUpdateDir + @"\Downloads";

                    var now = DateTime.Now;    //guardar a data antes de comparar
                    DateTime limitDate = now.AddDays(0 - this.CleanHistoryConfig.DownloadLimit);

                    //get all 1º level dirs
                    var familyDirs = Directory.GetDirectories(dirName, "*", SearchOption.TopDirectoryOnly);

                    foreach(var family in familyDirs)
                    {
                        var familyDirName = Path.GetFileName(family);

                        //get all 2º level dirs
                        var programDirs = Directory.GetDirectories(family, "*", SearchOption.TopDirectoryOnly);

                        foreach(var program in programDirs)
                        {
                            var programDirName = Path.GetFileName(program);

                            //get all 3º level dirs
                            var patchDirs = Directory.GetDirectories(program, "*", SearchOption.TopDirectoryOnly);

                            foreach(var patch in patchDirs)
                            {
                                var patchDirName = Path.GetFileName(patch);

                                //se a dir estiver vazia, apaga imediatamente
                                if (CheckFolderEmpty(patch))
                                {
                                    Directory.Delete(patch, true);

                                    if (CheckFolderEmpty(program))
                                    {
                                        Directory.Delete(program, true);
                                    }

                                    if (CheckFolderEmpty(family))
                                    {
                                        Directory.Delete(family, true);
                                    }
                                }
                                else
                                {
                                    // The age of a patch folder is the creation time of the first
                                    // file listed in it, with no ordering guaranteed.
                                    if (File.GetCreationTime(Directory.GetFiles(patch)[0]) < limitDate)
                                    {
                                        Directory.Delete(patch, true);

                                        // Deleting a family here removes the folder the outer loop
                                        // is still iterating, so CheckFolderEmpty throws on its
                                        // next patch and the rest of the cleanup stops in the
                                        // catch.
                                        if (CheckFolderEmpty(program))
                                        {
                                            Directory.Delete(program, true);
                                        }

                                        if (CheckFolderEmpty(family))
                                        {
                                            Directory.Delete(family, true);
                                        }
                                    }
                                }

                            }//3º dir
                        }//2º dir
                    }//1º dir
                }
            }
            catch (Exception ex)
            {
                LogHandler.Trace("Ixriren Deployment Center Client v3.0", "", Properties.Resources.RES_ErrorClearingHistory + " | " + ex.Message + " | " + ex.StackTrace, LogHandler.LogImportance.Quiet);
                if (throwErrors) throw ex;
            }
        }

        /// <summary>
        /// Throws for an empty path or a missing folder instead of returning false.
        /// </summary>
        private static bool CheckFolderEmpty(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            DirectoryInfo root = new DirectoryInfo(path);

            if (!root.Exists)
            {
                throw new DirectoryNotFoundException();
            }

            return root.GetFileSystemInfos().Length == 0;
        }
    }
}
