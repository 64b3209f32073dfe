/*
 * Stops or starts a named Windows service only when it exists and is in the matching state,
 * probing existence by reading Status, which throws InvalidOperationException for an unknown name.
 * Each method disposes its ServiceController in a finally block, so the handle is released even
 * when Stop or Start throws.
 */
namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.ServiceProcess;

    /// <summary>
    /// Static helper class.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Shuts the down service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        public static void ShutDownService(string serviceName)
        {
            ServiceController sc = null;
            try
            {
                // ExistsService opens and disposes its own controller, so the service is looked up
                // twice here.
                if (ExistsService(serviceName))
                {
                    sc = new ServiceController(serviceName);
                    // Only the Running state triggers Stop; a paused or pending service is left as
                    // is, and Stop does not wait for the service to reach Stopped.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                    }
                }
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                    sc = null;
                }
            }
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        public static void StartService(string serviceName)
        {
            ServiceController sc = null;
            try
            {
                if (ExistsService(serviceName))
                {
                    sc = new ServiceController(serviceName);
                    // Only Stopped triggers Start, which likewise returns without waiting for
                    // Running.
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                    }
                }
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                    sc = null;
                }
            }
        }

        /// <summary>
        /// Determines whether exists the windows serive.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>If exists in the system.</returns>
        public static bool ExistsService(string serviceName)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                // Constructing the controller does not query the service; reading Status does, so
                // this line is what raises the exception for an unknown name.
                var status = sc.Status;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                    sc = null;
                }
            }
        }
    }
}
