using System.ServiceProcess;

namespace Drarotro.AutoUpdateClient.Service
{
    public static class Program
    {
        /// <summary>
        /// Runs the workstation client service (under Mono: mono-service -l:LOCKFILE Drarotro.AutoUpdateClient.Service.exe).
        /// </summary>
        public static void Main()
        {
            ServiceBase.Run(new AutoUpdateClientService());
        }
    }
}
