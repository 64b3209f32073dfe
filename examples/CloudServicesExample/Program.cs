// Example caller of Drarotro.Core.CloudServices: a WCF call through Client, a classified error,
// a background worker and the file-switched application log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Drarotro.Core.CloudServices;
using Drarotro.Core.CloudServices.ServiceModel;
using Drarotro.Core.CloudServices.Workers;

namespace CloudServicesExample
{
    /// <summary>
    /// The contract the example both hosts and calls, so one process stands on both sides of the
    /// WCF call.
    /// </summary>
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);
    }

    /// <summary>
    /// Prefixes the text, so the successful call below shows "echo: hello" as its Response.
    /// </summary>
    public class EchoService : IEchoService
    {
        public string Echo(string text) { return "echo: " + text; }
    }

    /// <summary>
    /// The worker task the engine below is configured with; StopTaskExecution and Dispose have
    /// nothing to release.
    /// </summary>
    public class CountingTask : IWorkerTask
    {
        /// <summary>
        /// Count of ExecuteTask calls, read by Main after the worker has run for about a second.
        /// </summary>
        public static int Runs;
        /// <summary>
        /// Interlocked keeps the count exact if the worker engine calls the task from threads other
        /// than the one that reads Runs.
        /// </summary>
        public void ExecuteTask() { Interlocked.Increment(ref Runs); }
        public void StopTaskExecution() { }
        public void Dispose() { }
    }

    public static class Program
    {
        /// <summary>
        /// Binding port 0 makes the system pick an unused loopback port, which is read back and
        /// released so the host or address below can use it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Main()
        {
            var address = new Uri("http://127.0.0.1:" + FreePort() + "/echo");
            using (var host = new ServiceHost(typeof(EchoService)))
            using (var factory = new ChannelFactory<IEchoService>(new BasicHttpBinding()))
            {
                host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), address);
                host.Open();
                Console.WriteLine("Service hosted at " + address);

                // The result carries ErrorType, Response and Exception, which is how a caller
                // tells a good answer from a classified failure without a try block.
                var result = Client.InvokeServiceOperation(factory, new EndpointAddress(address), channel => channel.Echo("hello"));
                Console.WriteLine("Call: ErrorType={0}, Response={1}", result.ErrorType, result.Response);

                // A second fresh port with nothing listening on it, so this call cannot connect
                // and its result shows how that failure is classified.
                var nowhere = new EndpointAddress("http://127.0.0.1:" + FreePort() + "/echo");
                var failed = Client.InvokeServiceOperation(factory, nowhere, channel => channel.Echo("hello"));
                Console.WriteLine("Call to {0}: ErrorType={1} ({2})", nowhere.Uri, failed.ErrorType, failed.Exception.GetType().Name);

                host.Close();
            }

            // The key "counter" is the name GetStatus is asked for below; the engine is given the
            // task type, with SleepPeriod set to 200 ms.
            var workers = new WorkerEngineManager(new Dictionary<string, WorkerTaskProperties>
            {
                { "counter", new WorkerTaskProperties { WorkerTaskImplentation = typeof(CountingTask), SleepPeriod = TimeSpan.FromMilliseconds(200) } }
            });
            workers.Start();
            // With a 200 ms sleep period, a one-second wait should give the task several runs
            // before the status is printed.
            Thread.Sleep(1000);
            Console.WriteLine("Worker counter: {0} after {1} runs", workers.GetStatus("counter"), CountingTask.Runs);
            workers.Stop();
            Console.WriteLine("Worker counter: {0}", workers.GetStatus("counter"));
            workers.Dispose();

            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Application.log");
            // Appending an empty string creates Application.log if it is missing and leaves any
            // existing lines alone, so ReadAllText below has a file to read.
            File.AppendAllText(logFile, string.Empty);
            LogHandler.ApplicationLog("CloudServicesExample finished.", "CloudServicesExample");
            Console.WriteLine("Log written to " + logFile + ":");
            Console.Write(File.ReadAllText(logFile));
        }
    }
}
