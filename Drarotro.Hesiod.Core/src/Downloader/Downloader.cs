using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Drarotro.Hesiod.Downloader
{
    /// <summary>
    /// Downloads one URL over HTTP into a file, optionally through a proxy, resuming a partly
    /// downloaded file and trying again up to RetryCount times.
    /// </summary>
    public class Downloader : IDisposable
    {
        public delegate void DownloadStatusHandler(int PercentComplete, long BytesTransferred, long TotalBytes);
        public delegate void ErrorOccurredHandler(string ErrorMessage);

        /// <summary>Raised after each block written; on the last one BytesTransferred equals TotalBytes.</summary>
        public event DownloadStatusHandler DownloadStatus;
        /// <summary>Raised when the last try failed or the download was cancelled.</summary>
        public event ErrorOccurredHandler ErrorOccurred;

        private volatile bool cancelled;

        /// <summary>Proxy server; no proxy is set when empty.</summary>
        public string Servidor { get; set; }
        /// <summary>Proxy port.</summary>
        public string Porta { get; set; }
        public string Dominio { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        /// <summary>Downloads connect directly, bypassing any proxy.</summary>
        public bool disableProxyForDownloads { get; set; }

        /// <summary>Expected size in bytes, 0 if unknown; a file of this size is not fetched again.</summary>
        public long FileSize { get; set; }
        public int RetryCount { get; set; }
        /// <summary>Request timeout in milliseconds.</summary>
        public int RequestTimeout { get; set; }
        public bool Success { get; private set; }

        /// <summary>
        /// Downloads url into path. With append an existing file is resumed from its end; with
        /// asynchronous the download runs on its own thread and this returns at once.
        /// </summary>
        public void Download(string url, string path, bool append, bool asynchronous)
        {
            if (asynchronous)
            {
                new Thread(() => Download(url, path, append, false)) { IsBackground = true }.Start();
                return;
            }

            Success = false;
            cancelled = false;
            string error = null;
            for (int attempt = 0; attempt < Math.Max(1, RetryCount) && !cancelled; attempt++)
            {
                try
                {
                    Fetch(url, path, append);
                    if (!cancelled)
                    {
                        Success = true;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }

            if (cancelled)
            {
                error = "Download cancelled";
            }
            if (ErrorOccurred != null)
            {
                ErrorOccurred(error);
            }
        }

        private void Fetch(string url, string path, bool append)
        {
            long done = append && File.Exists(path) ? new FileInfo(path).Length : 0;
            if (done > 0 && done == FileSize)
            {
                ReportStatus(done, done);
                return;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (RequestTimeout > 0)
            {
                request.Timeout = RequestTimeout;
                request.ReadWriteTimeout = RequestTimeout;
            }
            if (disableProxyForDownloads)
            {
                request.Proxy = null;
            }
            else if (!string.IsNullOrEmpty(Servidor))
            {
                WebProxy proxy = new WebProxy(string.IsNullOrEmpty(Porta) ? Servidor : Servidor + ":" + Porta);
                if (!string.IsNullOrEmpty(Login))
                {
                    proxy.Credentials = new NetworkCredential(Login, Password, Dominio);
                }
                request.Proxy = proxy;
            }
            if (done > 0)
            {
                request.AddRange(done);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // A server that ignores the range sends the whole file again.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    done = 0;
                }
                long total = response.ContentLength >= 0 ? done + response.ContentLength : FileSize;

                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(path, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    while (!cancelled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        ReportStatus(done, total);
                    }
                }
            }
        }

        private void ReportStatus(long transferred, long total)
        {
            if (DownloadStatus != null)
            {
                DownloadStatus(total > 0 ? (int)(transferred * 100 / total) : 0, transferred, total);
            }
        }

        /// <summary>Stops the download after the block being written.</summary>
        public void Cancel()
        {
            cancelled = true;
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
