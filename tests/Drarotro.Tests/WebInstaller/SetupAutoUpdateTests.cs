using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Drarotro.Platform.WebInstaller.Core;
using Xunit;

namespace Drarotro.Tests.WebInstaller
{
    public class SetupAutoUpdateTests
    {
        /// <summary>
        /// The latest setup on the web (LatestSetupUrl) is newer than the running one when its
        /// Last-Modified date is later than the running setup file's.
        /// </summary>
        [Fact]
        public void CheckForNewSetupVersion_ComparesTheServersDateWithTheRunningSetup()
        {
            int port = AutoUpdateEngine.EngineFolder.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            DateTime lastModified = DateTime.UtcNow;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.Headers.Add("Last-Modified", lastModified.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture));
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();

            try
            {
                // The running program stands for the setup: its file is the one compared.
                string setupFileName = Process.GetCurrentProcess().MainModule.ModuleName;
                var modules = new XElement("modules", new XAttribute("LatestSetupUrl", "http://127.0.0.1:" + port + "/setup.exe"));

                using (var manager = new SetupAutoUpdateManager(new Logger(), modules, setupFileName, false))
                {
                    Assert.True(manager.CheckForNewSetupVersion());

                    lastModified = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    Assert.False(manager.CheckForNewSetupVersion());
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
