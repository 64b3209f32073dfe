using System;
using System.ServiceProcess;
using System.Timers;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine;

namespace Drarotro.AutoUpdate.Service
{
    /// <summary>
    /// The auto-update server service: loads the configuration, starts the update engine and runs
    /// its update checks when the schedule is active or when a console asks for one
    /// (Configuration\checkupdates.xml).
    /// </summary>
    public class AutoUpdateService : ServiceBase
    {
        private AutoUpdateConfiguration mConfig;
        private EngineManager mEngine;
        private StatusManager mStatusManager;
        private Timer mScheduleTimer;

        public AutoUpdateService()
        {
            ServiceName = GlobalConst.cAutoUpdateRegKeyName;
        }

        protected override void OnStart(string[] args)
        {
            // The registry's PATH (read by the configuration's constructor) holds the Configuration folder.
            mConfig = AutoUpdateConfiguration.Load(new AutoUpdateConfiguration().Path + GlobalConst.cCONFIGURATIONDIR + @"\" + GlobalConst.cCONFIGURATIONFILE);

            mEngine = new EngineManager();
            mEngine.InitEngine(mConfig, new Status().LastExecutionDate);
            mEngine.CheckForServiceUpdates(true);

            mStatusManager = new StatusManager(mConfig.Path);
            mStatusManager.CheckUpdates += delegate { mEngine.CheckForUpdates(true); };
            mStatusManager.StartWatching(false);

            // One check at a time: the timer is started again when the pass is over.
            mScheduleTimer = new Timer(60000) { AutoReset = false };
            mScheduleTimer.Elapsed += delegate
            {
                try
                {
                    if (mConfig.ScheduleConfig.IsScheduleActive())
                        mEngine.CheckForUpdates(true);
                }
                finally { mScheduleTimer?.Start(); }
            };
            mScheduleTimer.Start();
        }

        protected override void OnStop()
        {
            mScheduleTimer.Stop();
            mScheduleTimer = null;
            mEngine.StopEngine();
        }
    }
}
