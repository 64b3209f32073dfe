/*
 * Tests the downloader against a local HttpListener server: a full download with progress events,
 * resuming a partial file with a Range request, and a missing file reported through ErrorOccurred.
 * PackageServer serves generated content from a background thread and records each request's Range
 * header, so a test can check exactly what the downloader asked for. Both objects are disposed at
 * the end of each test, which stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Drarotro.Hesiod.Downloader;
using Xunit;

namespace Drarotro.Tests.HesiodDataModel
{
    public class DownloaderTests
    {
        /// <summary>
        /// Serves one file at /package.zip on a free loopback port, honouring "bytes=N-" ranges;
        /// every other path is a 404. Records the Range header of each request.
        /// </summary>
        private sealed class PackageServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Thread thread;
            public readonly byte[] Content;
            /// <summary>
            /// Holds one entry per request for /package.zip, null when the request had no Range
            /// header; locked because the serving thread adds to it.
            /// </summary>
            public readonly List<string> Ranges = new List<string>();
            public readonly string Url;

            public PackageServer(int size)
            {
                // Bytes cycle through 0–250, so an offset error shows up as mismatched bytes; the
                // pattern repeats only every 251 bytes.
                Content = Enumerable.Range(0, size).Select(i => (byte)(i % 251)).ToArray();
                // Binding port 0 yields a free port. The probe is stopped so HttpListener can bind
                // the same port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // HttpListener prefixes must end with "/".
                Url = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                thread = new Thread(Serve) { IsBackground = true };
                thread.Start();
            }

            private void Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the serving
                    // thread.
                    try { context = listener.GetContext(); }
                    catch { return; }
                    using (HttpListenerResponse response = context.Response)
                    {
                        if (context.Request.Url.AbsolutePath != "/package.zip")
                        {
                            response.StatusCode = 404;
                            // Leaving through continue still disposes the response, which sends
                            // the 404 with no body.
                            continue;
                        }
                        string range = context.Request.Headers["Range"];
                        lock (Ranges) Ranges.Add(range);
                        // "bytes=120000-" loses its prefix and the trailing "-" and parses to
                        // 120000; only the open-ended form is handled.
                        int from = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                        // A request starting at offset 0 gets the default 200. A later offset gets
                        // 206 with a Content-Range header, e.g. "bytes 120000-199999/200000".
                        if (from > 0)
                        {
                            response.StatusCode = 206;
                            response.AddHeader("Content-Range", "bytes " + from + "-" + (Content.Length - 1) + "/" + Content.Length);
                        }
                        // Sends the rest of the content, e.g. 200000 − 120000 = 80000 bytes.
                        response.ContentLength64 = Content.Length - from;
                        response.OutputStream.Write(Content, from, Content.Length - from);
                    }
                }
            }

            public void Dispose()
            {
                // Closing the listener makes the blocked GetContext throw, so Serve returns; the
                // background thread cannot keep the process alive meanwhile.
                listener.Close();
            }
        }

        private static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        }

        [Fact]
        public void Download_FetchesTheFile_AndReportsProgressToTheEnd()
        {
            using (PackageServer server = new PackageServer(300000))
            using (Downloader downloader = new Downloader())
            {
                string file = TempFile();
                List<long[]> status = new List<long[]>();
                List<string> errors = new List<string>();
                // Each event is stored as percent, bytes transferred and total bytes.
                downloader.DownloadStatus += (percent, transferred, total) => status.Add(new long[] { percent, transferred, total });
                downloader.ErrorOccurred += errors.Add;
                downloader.RetryCount = 5;
                downloader.RequestTimeout = 20000;
                try
                {
                    downloader.Download(server.Url + "package.zip", file, true, false);

                    Assert.True(downloader.Success);
                    Assert.Empty(errors);
                    Assert.Equal(server.Content, File.ReadAllBytes(file));
                    // More than one event shows that progress is reported during the transfer, not
                    // only at the end.
                    Assert.True(status.Count > 1);
                    // The last event reports 100% with all 300000 bytes transferred.
                    Assert.Equal(new long[] { 100, 300000, 300000 }, status.Last());
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void Download_WithAppend_ResumesAnInterruptedFile()
        {
            using (PackageServer server = new PackageServer(200000))
            using (Downloader downloader = new Downloader())
            {
                string file = TempFile();
                // The first 120000 bytes stand in for an earlier, interrupted download.
                File.WriteAllBytes(file, server.Content.Take(120000).ToArray());
                try
                {
                    // The full size is given up front; the request below starts at the length
                    // already on disk.
                    downloader.FileSize = 200000;
                    downloader.Download(server.Url + "package.zip", file, true, false);

                    Assert.True(downloader.Success);
                    // Exactly one request was made, and it resumed at byte 120000 rather than
                    // fetching from the start.
                    Assert.Equal(new[] { "bytes=120000-" }, server.Ranges);
                    Assert.Equal(server.Content, File.ReadAllBytes(file));
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void Download_OfAMissingFile_RaisesErrorOccurred()
        {
            using (PackageServer server = new PackageServer(10))
            using (Downloader downloader = new Downloader())
            {
                string file = TempFile();
                List<string> errors = new List<string>();
                downloader.ErrorOccurred += errors.Add;
                downloader.RetryCount = 2;
                try
                {
                    downloader.Download(server.Url + "missing.zip", file, true, false);

                    Assert.False(downloader.Success);
                    // Even with two retries allowed, exactly one error is reported, and it names
                    // the 404.
                    Assert.Contains("404", Assert.Single(errors));
                }
                finally { File.Delete(file); }
            }
        }
    }
}
