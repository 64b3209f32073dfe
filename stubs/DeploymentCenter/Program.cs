// STAND-IN for the Deployment Center (web service and package servers), see DeploymentCenterService.
//   DeploymentCenter.exe CATALOGUE.xml PACKAGES_FOLDER SERVICE_PORT PACKAGES_PORT
// hosts the IAutoUpdate service at http://127.0.0.1:SERVICE_PORT/AutoUpdate.svc (the URL for
// AUTOUPDATEURL) and the package folder at http://127.0.0.1:PACKAGES_PORT/, until it is killed.
using System;
using System.ServiceModel;
using System.Threading;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine.Communication;
using Drarotro.AutoUpdate.Engine.WebService;

namespace Drarotro.Stubs.DeploymentCenter
{
    public class Program
    {
        private ServiceHost mHost;
        private PackageServer mPackages;

        public Program(string catalogueFile, string packagesFolder, int servicePort, int packagesPort)
        {
            mPackages = new PackageServer(packagesFolder, packagesPort);
            Service = new DeploymentCenterService(catalogueFile, packagesFolder, mPackages.Url);
            ServiceUrl = string.Format("http://127.0.0.1:{0}/AutoUpdate.svc", servicePort);
        }

        public DeploymentCenterService Service { get; private set; }

        public string ServiceUrl { get; private set; }

        public void Start()
        {
            mPackages.Start();
            mHost = new ServiceHost(Service, new Uri(ServiceUrl));
            mHost.AddServiceEndpoint(typeof(IAutoUpdate), AutoUpdateServiceUtils.MakeWSBinding("WSHttpBinding_IAutoUpdate", new ProxyConfiguration(), ServiceUrl), string.Empty);
            mHost.Open();
        }

        public void Stop()
        {
            mHost.Close();
            mPackages.Stop();
        }

        public static void Main(string[] args)
        {
            Program program = new Program(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
            program.Start();
            Console.WriteLine("Deployment Center stand-in: {0}, packages at http://127.0.0.1:{1}/", program.ServiceUrl, args[3]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
