using System.ServiceProcess;

namespace Drarotro.AutoUpdate.Service
{
    public static class Program
    {
        /// <summary>
        /// Runs the auto-update server service (under Mono: mono-service -l:LOCKFILE Drarotro.AutoUpdate.Service.exe).
        /// </summary>
        public static void Main()
        {
            ServiceBase.Run(new AutoUpdateService());
        }
    }
}
