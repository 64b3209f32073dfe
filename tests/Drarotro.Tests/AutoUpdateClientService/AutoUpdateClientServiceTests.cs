/*
 * Runs the real client service in process and talks to it the way a server console does.
 * RunningService saves a configuration bound to a free loopback port and calls OnStart in its
 * constructor. ServiceClient opens a duplex NetTcp channel to that port and registers for
 * callbacks. Tests then start installs through the proxy or through the schedule, and check
 * registry versions, logs and the INI heartbeat. The using blocks dispose in reverse order: the
 * client channel is aborted, then the service is stopped, then the machine. The shared
 * "AutoUpdateClient" collection keeps these tests from running alongside the workstation tests,
 * since both use ServiceWorkingThread statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.ServiceContracts;
using Drarotro.AutoUpdateClient.Core;
using Drarotro.AutoUpdateClient.Service;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Tests.AutoUpdateClient;
using Xunit;
using ServiceConfiguration = Drarotro.AutoUpdateClient.Core.Configuration.ServiceConfiguration;

namespace Drarotro.Tests.AutoUpdateClientService
{
    /// <summary>
    /// The client service started as mono-service starts it (OnStart), on a ClientMachine, with its
    /// configuration saved first: a free loopback port, no scheduled run unless a test sets one.
    /// </summary>
    public sealed class RunningService : Drarotro.AutoUpdateClient.Service.AutoUpdateClientService
    {
        public readonly int Port;
        /// <summary>
        /// Set by Stop, so Dispose does not call OnStop a second time after a test stopped the
        /// service itself.
        /// </summary>
        private bool stopped;

        public RunningService(Action<ServiceConfiguration> configure = null)
        {
            // A short CheckInterval lets the service's loop act within a test's wait.
            CheckInterval = TimeSpan.FromSeconds(3);
            // Port 0 makes the OS choose a free port. The listener is stopped again to release the
            // port before the service binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var config = new ServiceConfiguration().Load();
            config.ServicePort = Port;
            // Binding only the loopback address matches the address ServiceClient connects to.
            config.BindingAddress = "127.0.0.1";
            // IsActive false keeps the schedule idle. A test's configure callback runs afterwards,
            // so it can turn it back on or override any default here.
            config.IsActive = false;
            config.CleanHistoryConfig.AutomaticClean = false;
            if (configure != null)
                configure(config);
            // Saved before OnStart, which starts the service from the stored configuration.
            config.Save(config);

            // The service is already running when the constructor returns.
            OnStart(new string[0]);
        }

        public void Stop()
        {
            stopped = true;
            OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            // Ensures a service a test never stopped is still shut down and its port released.
            if (!stopped)
                Stop();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A console of the server: a duplex NetTcp client of the service, registered for its callbacks.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class ServiceClient : ICallbacks, IDisposable
    {
        public readonly ICommunicationServer Proxy;
        private readonly DuplexChannelFactory<ICommunicationServer> factory;
        /// <summary>
        /// Notifications can arrive on several WCF threads at once under ConcurrencyMode.Multiple,
        /// so additions are made under a lock on the list.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Set only by FinalNotification. FinalType and FinalMessage are written before Set, so a
        /// test that has waited on it reads the final values.
        /// </summary>
        public readonly ManualResetEventSlim Final = new ManualResetEventSlim();
        public MessageTypeEnum FinalType;
        public string FinalMessage;

        public ServiceClient(int port)
        {
            // InstanceContext(this) makes this object the target of the service's callbacks.
            // Security is off to match the unsecured endpoint on loopback.
            factory = new DuplexChannelFactory<ICommunicationServer>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://127.0.0.1:" + port + "/"));
            Proxy = factory.CreateChannel();
            // Registration must answer ServerOK, or construction fails the test before any call is
            // made.
            Assert.Equal(ResponseType.ServerOK, Proxy.RegisterClient(null));
        }

        public void Notification(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus)
        {
            lock (Messages) Messages.Add(message);
        }

        public void FinalNotification(byte[] serviceAuthToken, string message, ImportanceEnum importance, MessageTypeEnum messageType, List<InstallStatus> lstStatus)
        {
            FinalType = messageType;
            FinalMessage = message;
            Final.Set();
        }

        /// <summary>
        /// Block, uninstall and status-window callbacks are accepted and ignored.
        /// </summary>
        public void BlockNotification(byte[] serviceAuthToken, string message, ImportanceEnum importance, List<string> blockedModules, DateTime blockDate, long blockPeriod, List<InstallStatus> lstStatus, ModulesInUseList modulesInUse)
        {
        }

        public void UninstallEndNotification(bool reboot, string error)
        {
        }

        public void StartStatusWindow(string requestOrigin)
        {
        }

        public void Dispose()
        {
            // Abort drops the channel without a closing exchange, and any exception is swallowed,
            // for example when the service has already stopped.
            try { factory.Abort(); } catch { }
        }
    }

    [Collection("AutoUpdateClient")]
    public class AutoUpdateClientServiceTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Reads this workstation's heartbeat key from the service INI, as in the workstation
        /// tests.
        /// </summary>
        private static string Heartbeat(ClientMachine machine, string key)
        {
            return IniFileAccessHelper.IniReadValue(machine.ServiceIni, "AUC_" + Environment.MachineName, key);
        }

        [Fact]
        public void Start_EndpointAnswers_RegisteredClientGetsLatestInstallStatus()
        {
            using (var machine = new ClientMachine())
            using (var service = new RunningService())
            using (var client = new ServiceClient(service.Port))
            {
                // OnStart sets ServerLocation to the machine's share.
                Assert.Equal(machine.Share, ServiceWorkingThread.ServerLocation);
                // A previous install of the instance, named as the service found it in the registry.
                var app = ServiceWorkingThread.AvailableApplications[(machine.Family + "_" + ClientMachine.Line + "_app").ToUpper()];
                var last = new InstallStatus { InstallIntance = app.Family + "_" + app.Line, Family = app.Family, Line = app.Line, InstallState = InstallationState.CompletedSuccess };
                last.ApplicationStatus.Add(new ApplicationStatus { Application = "app", Family = app.Family, Line = app.Line, Version = "10.0000.0001", InstallState = InstallationState.CompletedSuccess });
                // The saved log is what GetLatestInstallStatus returns, so exactly one status is
                // expected.
                PersistenceHelper.SaveInstallationLog(last);

                var status = Assert.Single(client.Proxy.GetLatestInstallStatus(null));

                Assert.Equal(InstallationState.CompletedSuccess, status.InstallState);
                Assert.Equal("10.0000.0001", status.ApplicationStatus.Single().Version);
            }
        }

        [Fact]
        public void ScheduledRun_InstallsNewerVersion_WritesLogAndHeartbeat_AndNotifiesClient()
        {
            using (var machine = new ClientMachine())
            {
                // Clearing the stored execution date means the final date check can only pass on
                // the date written by this run. The begin time is taken one second back to allow
                // for timestamp resolution.
                PersistenceHelper.ResetLastExecutionDate();
                DateTime begin = DateTime.Now.AddSeconds(-1);
                // The loop waits while another install runs: here until the client has registered.
                ServiceWorkingThread.InstallationInProgress = true;
                using (var service = new RunningService(c =>
                {
                    // A daily window from zero to 24 hours places every moment of the test inside
                    // the schedule.
                    c.IsActive = true;
                    c.ScheduleConfig.RecurrenceCalendar.DailyRecurrenceStartTime = TimeSpan.Zero;
                    c.ScheduleConfig.RecurrenceCalendar.DailyRecurrenceEndTime = TimeSpan.FromHours(24);
                }))
                using (var client = new ServiceClient(service.Port))
                {
                    // Released only after the client registered, so the final notification reaches
                    // it.
                    ServiceWorkingThread.InstallationInProgress = false;
                    Assert.True(client.Final.Wait(Wait));
                    // Stopped explicitly once the run has ended; Dispose then skips a second
                    // OnStop.
                    service.Stop();

                    Assert.Equal(MessageTypeEnum.InstallSucceeded, client.FinalType);
                    Assert.NotEmpty(client.Messages);
                    Assert.Equal("10.0000.0002", ClientMachine.ReadValue(machine.AppKey("app"), "VERSION"));
                    // One run writes exactly one "_Last" log.
                    Assert.Single(Directory.GetFiles(Path.Combine(machine.Client, "Configuration", "Logs"), "*_Last.xml"));
                    Assert.Equal(((int)PersistenceHelper.enuServiceStatus.Ready).ToString(), Heartbeat(machine, "StatusID"));
                    // The heartbeat records the port the service listens on.
                    Assert.Equal(service.Port.ToString(), Heartbeat(machine, "Port"));
                    Assert.True(PersistenceHelper.GetLastExecutionDate() >= begin);
                }
            }
        }

        [Fact]
        public void StartInstall_ThroughTheEndpoint_RunsTheUpdate()
        {
            using (var machine = new ClientMachine())
            using (var service = new RunningService())
            using (var client = new ServiceClient(service.Port))
            {
                client.Proxy.StartInstall(null);

                Assert.True(client.Final.Wait(Wait));
                Assert.Equal(MessageTypeEnum.InstallSucceeded, client.FinalType);
                Assert.Equal("10.0000.0002", ClientMachine.ReadValue(machine.AppKey("app"), "VERSION"));
            }
        }

        [Fact]
        public void StartNewInstall_InstallsTheNewApplicationOfTheServerList()
        {
            using (var machine = new ClientMachine())
            {
                machine.OfferNewApplication("new");

                using (var service = new RunningService())
                using (var client = new ServiceClient(service.Port))
                {
                    var newApps = client.Proxy.GetNewServerApps(null);
                    var app = Assert.Single(newApps.Key);
                    // Only the flagged entry is installed; the final notification marks the end of
                    // the run.
                    app.Install = true;

                    client.Proxy.StartNewInstall(null, newApps.Key.ToList(), newApps.Value);

                    Assert.True(client.Final.Wait(Wait));
                    Assert.Equal("10.0000.0001", ClientMachine.ReadValue(machine.AppKey("new"), "VERSION"));
                }
            }
        }

        [Fact]
        public void AdminLock_NoInstallRuns_AndTheClientIsTold()
        {
            using (var machine = new ClientMachine())
            {
                // Locks workstations in the Servidor section before the service starts. A
                // requested install then ends with an Info final message and leaves the version
                // unchanged.
                IniFileAccessHelper.IniWriteValue(machine.ServiceIni, "Servidor", "WorkstationsLockedByUser", "1");

                using (var service = new RunningService())
                using (var client = new ServiceClient(service.Port))
                {
                    client.Proxy.StartInstall(null);

                    Assert.True(client.Final.Wait(Wait));
                    Assert.Equal(MessageTypeEnum.Info, client.FinalType);
                    Assert.Equal("10.0000.0001", ClientMachine.ReadValue(machine.AppKey("app"), "VERSION"));
                }
            }
        }

        [Fact]
        public void Stop_EndsTheLoop_AndFreesThePort()
        {
            using (var machine = new ClientMachine())
            using (var service = new RunningService())
            {
                // The loop thread is captured before Stop so its end can be checked afterwards.
                var loop = ServiceWorkingThread.WorkingThread;
                Assert.True(loop.IsAlive);

                service.Stop();

                // The loop must be dead as soon as Stop returns.
                Assert.False(loop.IsAlive);
                // Binding the same port fails if the service still holds it, so a successful Start
                // proves the port was released.
                var listener = new TcpListener(IPAddress.Loopback, service.Port);
                listener.Start();
                listener.Stop();
            }
        }
    }
}
