// STAND-IN for the Deployment Center's package download servers: serves the files of one folder
// over HTTP on 127.0.0.1 (GET and HEAD, a file per URL path).
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Drarotro.Stubs.DeploymentCenter
{
    public class PackageServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mFolder;

        public PackageServer(string folder, int port)
        {
            mFolder = folder;
            Url = string.Format("http://127.0.0.1:{0}/", port);
            mListener.Prefixes.Add(Url);
        }

        public string Url { get; private set; }

        public void Start()
        {
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string file = Path.Combine(mFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                Console.WriteLine("HTTP {0} {1}", context.Request.HttpMethod, context.Request.Url.AbsolutePath);
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.ContentLength64 = new FileInfo(file).Length;
                    if (context.Request.HttpMethod != "HEAD")
                        using (FileStream stream = File.OpenRead(file))
                            stream.CopyTo(context.Response.OutputStream);
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }
}
