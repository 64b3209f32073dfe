using Drarotro.Hesiod.Core.Log;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Drarotro.AutoUpdate.Core.Utils
{
    /// <summary>
    /// Retry, cloning and process helpers for the update service.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        ///     Execute specified delegate and catches exceptions with retries
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="tryCount" /> is less or equal to 0</exception>
        public static void DoWithRetry(Action action, TimeSpan sleepPeriod, int tryCount = 5)
        {
            if (tryCount <= 0)
                throw new ArgumentOutOfRangeException("tryCount");

            while (true)
                try
                {
                    action();
                    break; // success!
                }
                catch
                {
                    if (--tryCount == 0)
                        throw;
 
                    LogHandler.Event(GlobalConst.LogSource, "DoWithRetry", string.Format("{0} Count {1}", "DoWithRetry", tryCount), 1, 1000, TraceEventType.Warning);
                    Thread.Sleep(sleepPeriod);
                }
        }

        /// <summary>
        /// Copies an object into another type by writing JSON with the source type and reading it
        /// with the target; only members both contracts share carry over. A null newType returns
        /// null, a null obj throws.
        /// </summary>
        public static object CloneIntoNewType(object obj, Type newType)
        {
            // validate params
            if (newType == null)
            {
                return null;
            }

            var srcSer = new DataContractJsonSerializer(obj.GetType());
            var destSer = new DataContractJsonSerializer(newType);

            using (var memStr = new MemoryStream())
            {
                srcSer.WriteObject(memStr, obj);
                memStr.Position = 0;
                return destSer.ReadObject(memStr);
            }
        }

        /// <summary>
        /// Starts a process without a window and does not wait for it; standard output is
        /// redirected and drained in the background, and its content is discarded. Empty
        /// arguments or working directory keep the defaults.
        /// </summary>
        public static void ExecuteProcess(string binaryFilename, string arguments = "", string workingDirectory = "")
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = binaryFilename;
            if (!arguments.Equals(string.Empty))
            {
                startInfo.Arguments = arguments;
            }

            startInfo.RedirectStandardOutput = true;
            if (!workingDirectory.Equals(string.Empty))
            {
                startInfo.WorkingDirectory = workingDirectory;
            }
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process process = new Process();
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = true;

            try
            {
                process.Start();
                process.BeginOutputReadLine();
            }
            catch
            {
                throw;
            }
        }

    }

    
}
