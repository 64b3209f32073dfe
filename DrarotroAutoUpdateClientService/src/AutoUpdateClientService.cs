using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Drarotro.AutoUpdateClient.Core;
using ServiceConfiguration = Drarotro.AutoUpdateClient.Core.Configuration.ServiceConfiguration;
using Drarotro.AutoUpdateClient.Engine;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.RecurrenceCalendar;

namespace Drarotro.AutoUpdateClient.Service
{
    /// <summary>
    /// The workstation client service: hosts CommunicationServer for the server's console, checks a
    /// service update left half done, then checks for and installs the server's updates on the
    /// configured schedule.
    /// </summary>
    public class AutoUpdateClientService : ServiceBase
    {
        private CommunicationServer mServer;
        private ServiceConfiguration mConfig;
        private ServiceHost mHost;
        private readonly ManualResetEvent mStop = new ManualResetEvent(false);

        /// <summary>
        /// How often the loop looks at the schedule (the schedule counts in minutes).
        /// </summary>
        protected TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

        public AutoUpdateClientService()
        {
            ServiceName = GlobalConsts.cAutoUpdateClientKey;
        }

        protected override void OnStart(string[] args)
        {
            // The server share is where the registry's SetupN.ini of the service lies.
            ServiceWorkingThread.ServerLocation = PersistenceHelper.GetInstanceConfigurationFile("AWS300", GlobalConsts.cServiceKey).Split(new[] { @"\" + GlobalConsts.cServiceKey + @"\" }, StringSplitOptions.None)[0];

            // CommunicationServer loads the ServiceConfiguration.
            mServer = new CommunicationServer();
            mConfig = mServer.ServiceConfiguration;
            ServiceWorkingThread.UseImpersonation = mConfig.ImpersonateInstallation;

            mHost = new ServiceHost(mServer);
            mHost.AddServiceEndpoint(typeof(ICommunicationServer), new NetTcpBinding(SecurityMode.None),
                string.Format("net.tcp://{0}:{1}/", string.IsNullOrEmpty(mConfig.BindingAddress) ? "localhost" : mConfig.BindingAddress, mConfig.ServicePort));
            mHost.Open();

            try
            {
                new WorkstationManager { serviceConfiguration = mConfig }.ValidateServiceUpdates(mServer);
            }
            catch (Exception ex)
            {
                // Already reported to the registered clients; the service keeps running.
                LogHandler.HandledError(GlobalConsts.LogSource, "ValidateServiceUpdates", ex);
            }

            mStop.Reset();
            ServiceWorkingThread.WorkingThread = new Thread(Work) { IsBackground = true };
            ServiceWorkingThread.WorkingThread.Start();
        }

        protected override void OnStop()
        {
            mStop.Set();
            ServiceWorkingThread.WorkingThread.Join();
            mHost.Close();
        }

        /// <summary>
        /// Every CheckInterval: the scheduled update check when it is due, else the heartbeat in the
        /// server's SetupN.ini (the check writes its own status there).
        /// </summary>
        private void Work()
        {
            do
            {
                // A requested install is running: it writes the status itself.
                if (ServiceWorkingThread.InstallationInProgress)
                    continue;
                try
                {
                    if (IsDue())
                    {
                        PersistenceHelper.SetLastExecutionDate();
                        // The installed products and the server's versions are read afresh for each check.
                        ServiceWorkingThread.AvailableApplications = null;
                        new WorkstationManager { serviceConfiguration = mConfig }.CheckAndInstallServerUpdates(mServer, false);
                    }
                    else
                        PersistenceHelper.UpdateWorkstationServerStatus(mConfig, true, PersistenceHelper.enuServiceStatus.Idle, "Idle");
                }
                catch (Exception ex)
                {
                    LogHandler.HandledError(GlobalConsts.LogSource, "CheckAndInstallServerUpdates", ex);
                }
            }
            while (!mStop.WaitOne(CheckInterval));
        }

        /// <summary>
        /// Inside the schedule's run window: every DailyRecurrenceInterval minutes after the last
        /// execution, or once a day for Recur_once.
        /// </summary>
        private bool IsDue()
        {
            var calendar = mConfig.ScheduleConfig.RecurrenceCalendar;
            if (!mConfig.IsActive || !mConfig.ScheduleConfig.IsScheduleActive())
                return false;

            DateTime last = PersistenceHelper.GetLastExecutionDate();
            if (calendar.DailyRecurrenceType == DailyRecurrenceType.EveryMinutes)
                return DateTime.Now >= last.AddMinutes(calendar.DailyRecurrenceInterval);
            return last < DateTime.Today + calendar.DailyRecurrenceStartTime;
        }
    }
}
