/*
 * Stops Windows services and later restarts them. A caller-owned list records which services this
 * code stopped, so that only those services are started again.
 */
using System.Collections.Generic;
using System.ServiceProcess;

namespace Drarotro.AutoUpdateClient.Core.Static_Helpers
{
    public static class WindowsServiceHelper
    {
        /// <summary>
        /// Stops the service if it is running and adds it to the list of running services.
        /// </summary>
        public static void ValidateAndStopService(ref List<string> runningServices, string svcName)
        {
            // Every exception is swallowed, including the one for a missing service. The name is
            // added before the wait, so it stays in the list even if waiting fails.
            try
            {
                var service = new ServiceController(svcName);

                if (service != null && service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();

                    runningServices.Add(svcName);

                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (System.Exception)
            {

            }
        }

        public static void CheckAndStartService(ref List<string> runningServices, string svcName)
        {
            if (runningServices.Contains(svcName))
            {
                var svc = new ServiceController(svcName);

                // Start only issues the request and does not wait for the service to reach
                // Running.
                if (svc.Status != ServiceControllerStatus.Running)
                {
                    svc.Start();
                }
            }
        }
    }
}
