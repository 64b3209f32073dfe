/*
 * Holds process-wide state as static auto-properties with public setters, so every caller reads
 * and replaces the same values. Nothing here initializes them, so the dictionaries and thread stay
 * null and the flags stay false until they are assigned.
 */
using Drarotro.AutoUpdate.Core;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

namespace Drarotro.AutoUpdateClient.Core
{
    public static class ServiceWorkingThread
    {
        public static Thread WorkingThread { get; set; }

        public static Dictionary<string, DateTime> blockedInstalls { get; set; }

        public static Dictionary<string, ApplicationDefinition> AvailableApplications { get; set; }

        public static bool isServer { get; set; }

        public static string DeploymentCenterInstallDir { get; set; }

        public static bool UseImpersonation { get; set; }

        public static bool UseImpersonatedInstallations { get; set; }

        public static string ServerLocation { get; set; }

        public static bool InstallationInProgress { get; set; }
    }
}
