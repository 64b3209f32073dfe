/*
 * Downloads one package file into a per-release folder and reports progress, completion and errors
 * to subscribers through events. Download and Downloadv2 store the product, release, file and URL
 * in fields, build the target folder, and copy proxy settings and limits onto the Downloader
 * before disposing it. The Downloader's DownloadStatus and ErrorOccurred callbacks, wired in both
 * constructors, update mDownloadCompleted, mError and mErrorException. Download reads these fields
 * to decide whether to raise DownloadComplete and what to return. A WebClient-based path shares
 * the same fields, routes its progress and completion into the same handlers, and signals ev when
 * it ends.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Downloader;
using WebProxy = System.Net.WebProxy;

namespace Drarotro.AutoUpdate.Engine.Download
{
    public class DownloadManager : IDisposable
    {
        #region Constants

        /// <summary>
        /// Both constructors copy these defaults into RequestTimeout and RetryCount, and Download
        /// hands those properties to the Downloader, so callers can override them between
        /// construction and the download call.
        /// </summary>
        private const int DefaultRequestTimeout = 200000;
        private const int DefaultRequestRetryCount = 5;

        #endregion

        #region Instance Variables

        private string mProductID;
        private string mReleaseID;
        private string mFile;
        /// <summary>
        /// Target folder; it always ends in a backslash once Download or Downloadv2 has run, and
        /// mPath + mFile is the full target path used by File and by both transfer paths.
        /// </summary>
        private string mPath;
        private string mPackageURL;
        private bool mIsPackageNotes;
        /// <summary>
        /// Set by the error handlers and cleared only by CompletedCallback; Download returns its
        /// negation, so an error reported during the transfer makes the call return false.
        /// </summary>
        private bool mError;
        private DownloadErrorException mErrorException;
        private ProxyConfiguration mProxyConfig;
        /// <summary>
        /// Set true when a status report has equal transferred and total bytes, and set back to
        /// false by a later partial report that carries a DownloadID.
        /// </summary>
        private bool mDownloadCompleted;
        /// <summary>
        /// Times the WebClient transfer for the speed figure in DownloadProgressCallback;
        /// DownloadAuxThread starts it and CompletedCallback resets it. Download uses its own local
        /// stopwatch instead.
        /// </summary>
        readonly Stopwatch sw = new Stopwatch();

        #endregion

        /// <summary>
        /// Created by each constructor, then disposed and set to null at the end of Download and
        /// Downloadv2, so one instance drives a single download call.
        /// </summary>
        private Downloader mDownloader;
        #region Delegates

        public delegate void DownloadCompleteDelegate(string sProductID, string sReleaseID, string sDownloadID);
        public delegate void DownloadingDelegate(string sProductID, string sReleaseID, string sDownloadID, int iPercentComplete, long iBytesTransferred, long iTotalBytes);
        public delegate void DownloadingErrorOccurredDelegate(string sProductID, string sReleaseID, string sDownloadID, Exception ex);
        public delegate void PackageNoteDownloadCompleteDelegate(string sProductID, string sReleaseID, string sDownloadID);

        #endregion

        #region Events

        public event DownloadingDelegate DownloadingStatus;
        public event DownloadCompleteDelegate DownloadComplete;
        public event PackageNoteDownloadCompleteDelegate PackageNoteDownloadComplete;
        public event DownloadingErrorOccurredDelegate DownloadingErrorOccurred;

        #endregion
        /// <summary>
        /// Auto-reset signal set by CompletedCallback and MainThreadTimeoutCallback when the
        /// WebClient transfer ends or times out.
        /// </summary>
        private AutoResetEvent ev;

        #region Constructors

        /// <summary>
        /// The proxy is explicitly disabled here, so Download skips all proxy settings.
        /// </summary>
        public DownloadManager()
        {
            mProxyConfig = new ProxyConfiguration();
            mProxyConfig.Enabled = false;
            mDownloader = new Downloader();
            mDownloader.DownloadStatus += m_downloader_DownloadStatus;
            mDownloader.ErrorOccurred += m_downloader_ErrorOccurred;
            RequestTimeout = DefaultRequestTimeout;
            RetryCount = DefaultRequestRetryCount;
            AppendFile = true;
            IgnoreReleaseIdOnDownloadPath = false;
            ev = new AutoResetEvent(false);
        }

        /// <summary>
        /// The given configuration is used as is and must not be null, because Download reads its
        /// Enabled and DisableForDownloads members.
        /// </summary>
        public DownloadManager(ProxyConfiguration ProxyConfig)
        {
            mProxyConfig = ProxyConfig;
            mDownloader = new Downloader();
            mDownloader.DownloadStatus += m_downloader_DownloadStatus;
            mDownloader.ErrorOccurred += m_downloader_ErrorOccurred;
            RequestTimeout = DefaultRequestTimeout;
            RetryCount = DefaultRequestRetryCount;
            AppendFile = true;
            IgnoreReleaseIdOnDownloadPath = false;
            ev = new AutoResetEvent(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Passed to Downloader.FileSize before each transfer.
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// ID of product being downloaded
        /// </summary>
        public string ProductID { get { return mProductID; } }

        /// <summary>
        /// ID of product release being downloaded
        /// </summary>
        public string ReleaseID { get { return mReleaseID; } }

        /// <summary>
        /// ID of individual download record.  Used for resuming downloads
        /// </summary>
        public string DownloadID { get; set; }

        /// <summary>
        /// Before a download call this returns an empty string, because concatenating two null
        /// strings yields an empty one.
        /// </summary>
        public string File { get { return mPath + mFile; } }

        public bool DownloadCompleted { get { return mDownloadCompleted; } }

        public bool IsPackageNotes { get { return mIsPackageNotes; } }

        public DownloadErrorException Error { get { return mErrorException; } }

        /// <summary>
        /// Number of times to attempt to download file before throwing an exception
        /// </summary>
        public int RetryCount { get; set; }

        public int RequestTimeout { get; set; }

        /// <summary>
        /// Passed as the third argument of Downloader.Download on each call; both constructors
        /// default it to true.
        /// </summary>
        public bool AppendFile { get; set; }

        /// <summary>
        /// When true the file goes straight into the download path; when false the release ID is
        /// appended as a subfolder.
        /// </summary>
        public bool IgnoreReleaseIdOnDownloadPath { get; set; }

        #endregion


        /// <summary>
        /// Progress handler for both the Downloader and DownloadProgressCallback. DownloadingStatus
        /// is raised only while the transfer is partial and a DownloadID is set, and the incoming
        /// percentage is replaced by one computed from the byte counts. A report where transferred
        /// equals total marks the download complete without raising DownloadingStatus.
        /// </summary>
        public void m_downloader_DownloadStatus(int PercentComplete, long BytesTransferred, long TotalBytes)
        {
            try
            {
                if (BytesTransferred != TotalBytes)
                {
                    if (!string.IsNullOrEmpty(DownloadID))
                    {
                        // With 5,000 of 20,000 bytes the result is 25.
                        PercentComplete = Convert.ToInt32(BytesTransferred * 100 / TotalBytes);
                        DownloadingStatus(mProductID, mReleaseID, DownloadID, PercentComplete, BytesTransferred, TotalBytes);
                        mDownloadCompleted = false;
                    }
                }
                else
                {
                    mDownloadCompleted = true;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Update the error members when an error occurs
        /// </summary>
        /// <param name="ErrorMessage"></param>
        private void m_downloader_ErrorOccurred(string ErrorMessage)
        {
            mError = true;
            // Only the latest message is kept: each error replaces the previous exception object.
            mErrorException = new DownloadErrorException(ErrorMessage);
        }

        /// <summary>
        ///     Cancels current download 
        /// </summary>
        public void CancelDownload()
        {
            // Once Download or Dispose has released the Downloader there is nothing left to
            // cancel, so the call does nothing.
            if (mDownloader != null)
            {
                mDownloader.Cancel();
            }
        }
        /// <summary>
        /// Sends a HEAD request and reports whether it completed. A malformed URL, a network
        /// failure or a non-success HTTP status all raise exceptions that end in false, and the
        /// response is closed at once without reading a body.
        /// </summary>
        private bool VerifyURL(string url)
        {
            try
            {
                Uri siteUri = new Uri(url);
                WebRequest request = WebRequest.Create(url);
                request.Method = "HEAD";
                request.GetResponse().Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Transfers the file through WebClient. It applies the proxy settings, hooks progress and
        /// completion into the shared handlers, starts the speed stopwatch and begins an
        /// asynchronous download to mPath + mFile. mPackageURL, mPath and mFile must already be
        /// set, as Download does.
        /// </summary>
        private void DownloadAuxThread()
        {
            using (WebClient webClient = new WebClient())
            {
                if (mProxyConfig.Enabled)
                {
                    webClient.Proxy = new WebProxy(new Uri(mProxyConfig.Server + ":" + mProxyConfig.Port.ToString(
                       CultureInfo.InvariantCulture)), true, new string[] { },
                       new NetworkCredential(mProxyConfig.Login, mProxyConfig.Password, mProxyConfig.Domain));

                    if (mProxyConfig.Authentification)
                    {
                        // With authentication enabled, the same credentials also go to the target
                        // server.
                        webClient.Credentials = new NetworkCredential(mProxyConfig.Login, mProxyConfig.Password, mProxyConfig.Domain);
                    }

                }
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(CompletedCallback);
                webClient.DownloadProgressChanged += DownloadProgressCallback;
                sw.Start();
                webClient.DownloadFileAsync(new Uri(mPackageURL), mPath + mFile);
            }


        }

        /// <summary>
        /// Has the shape of a wait-handle timeout callback: it records a timeout error through the
        /// error handler and signals ev so a waiting thread can continue.
        /// </summary>
        void MainThreadTimeoutCallback(object state, bool timedOut)
        {
            Console.WriteLine("MainThreadTimeoutCallback timedOutValue: ");
            m_downloader_ErrorOccurred("Error timout");
            mError = true;
            ev.Set();
        }

        /// <summary>
        /// Forwards WebClient progress to the shared status handler and logs throughput as
        /// kilobytes per elapsed second; for example, 2,048,000 bytes after 10 seconds gives 200.00
        /// kb/s.
        /// </summary>
        private void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            long BytesTransferred = e.BytesReceived;
            long TotalBytes = e.TotalBytesToReceive;
            int PercentComplete = e.ProgressPercentage;

            m_downloader_DownloadStatus(PercentComplete, BytesTransferred, TotalBytes);
            string speed = $"{(e.BytesReceived / 1024d / sw.Elapsed.TotalSeconds).ToString("0.00")} kb/s";
            LogHandler.Trace("Ixriren Deployment Center v3.0newdownload", "Download Callback", "Speed " + speed + " \n " + mPackageURL, 0, 12312, TraceEventType.Warning);


        }

        private void CompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            // The error flag is cleared first and set again for a cancelled or failed transfer, so
            // the outcome recorded here overrides earlier reports.
            mError = false;
            if (e.Cancelled)
            {
                m_downloader_ErrorOccurred("Error Canceled");
                mError = true;
            }
            if (e.Error != null)
            {
                m_downloader_ErrorOccurred("Error");
                mError = true;
            }
            // mError and mErrorException are final before ev is set, so a thread waiting on ev can
            // read them.
            ev.Set();
            sw.Reset();
            LogHandler.Trace("Ixriren Deployment Center v3.0newdownload", "Download Completed", "Download Completed" + mPackageURL, 0, 12312, TraceEventType.Warning);
        }

        /// <summary>
        /// Runs a transfer through the Downloader. It builds the target folder, creating it if
        /// missing, applies proxy and limit settings, and runs the download. DownloadComplete is
        /// raised only when no error was reported and the Downloader reports success, then the
        /// Downloader is disposed. The return value reflects only mError.
        /// </summary>
        public bool Download(string sProductID, string sReleaseID, string sDownloadPath, string sFile, string sPackageURL)
        {
            mProductID = sProductID;
            mReleaseID = sReleaseID;
            mFile = sFile;
            mPackageURL = sPackageURL;
            // With IgnoreReleaseIdOnDownloadPath false, path C:\Updates\ and release R7 give
            // C:\Updates\R7\ once the backslash is added below. The release ID is appended as is,
            // so sDownloadPath needs its own trailing separator.
            mPath = IgnoreReleaseIdOnDownloadPath ? sDownloadPath : sDownloadPath + sReleaseID;
            if (!mPath.EndsWith("\\"))
                mPath += "\\";
            if (!Directory.Exists(mPath))
                Directory.CreateDirectory(mPath);
            Stopwatch sw = Stopwatch.StartNew();

            // Server and port are copied only when the proxy is enabled; credentials additionally
            // require Authentification.
            if (mProxyConfig.Enabled)
            {
                mDownloader.Servidor = mProxyConfig.Server;
                mDownloader.Porta = mProxyConfig.Port.ToString(CultureInfo.InvariantCulture);

                if (mProxyConfig.Authentification)
                {
                    mDownloader.Dominio = mProxyConfig.Domain;
                    mDownloader.Login = mProxyConfig.Login;
                    mDownloader.Password = mProxyConfig.Password;
                }
            }

            mDownloader.FileSize = FileSize;
            mDownloader.RetryCount = RetryCount;
            mDownloader.RequestTimeout = RequestTimeout;
            mDownloader.disableProxyForDownloads = mProxyConfig.DisableForDownloads;
            // The status and error callbacks wired in the constructor report into this instance
            // while the Downloader runs, and the checks below read mError and Success right after
            // this call returns.
            mDownloader.Download(sPackageURL, mPath + mFile, AppendFile, false);

            if (!mError && mDownloader.Success)
            {
                if (DownloadComplete != null)
                    DownloadComplete(mProductID, mReleaseID, DownloadID);
            }
            mDownloader.Dispose();
            mDownloader = null;
            sw.Stop();
            TimeSpan t = TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds);
            // Formats the elapsed time as hours, minutes, seconds and milliseconds; for example,
            // 3,723,004 ms becomes 01h:02m:03s:004ms.
            string answer = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
                                    t.Hours,
                                    t.Minutes,
                                    t.Seconds,
                                    t.Milliseconds);
            return !mError;
        }

        /// <summary>
        /// Repeats the folder, proxy and limit setup of Download, raises DownloadComplete whenever
        /// a handler is attached, then disposes the Downloader. It returns the negation of mError
        /// as left by earlier callbacks.
        /// </summary>
        public bool Downloadv2(string sProductID, string sReleaseID, string sDownloadPath, string sFile, string sPackageURL)
        {
            mProductID = sProductID;
            mReleaseID = sReleaseID;
            mFile = sFile;
            mPackageURL = sPackageURL;
            mPath = IgnoreReleaseIdOnDownloadPath ? sDownloadPath : sDownloadPath + sReleaseID;

            if (!mPath.EndsWith("\\"))
                mPath += "\\";

            if (!Directory.Exists(mPath))
                Directory.CreateDirectory(mPath);
            if (mProxyConfig.Enabled)
            {
                mDownloader.Servidor = mProxyConfig.Server;
                mDownloader.Porta = mProxyConfig.Port.ToString(CultureInfo.InvariantCulture);

                if (mProxyConfig.Authentification)
                {
                    mDownloader.Dominio = mProxyConfig.Domain;
                    mDownloader.Login = mProxyConfig.Login;
                    mDownloader.Password = mProxyConfig.Password;
                }
            }

            mDownloader.FileSize = FileSize;
            mDownloader.RetryCount = RetryCount;
            mDownloader.RequestTimeout = RequestTimeout;
            mDownloader.disableProxyForDownloads = mProxyConfig.DisableForDownloads;
            if (DownloadComplete != null)
                DownloadComplete(mProductID, mReleaseID, DownloadID);
            
            mDownloader.Dispose();
            mDownloader = null;
            return !mError;
        }

        /// <summary>
        /// Records whether the file is a package note before delegating; the boolean result of the
        /// public overload is discarded.
        /// </summary>
        internal void Download(string sProductID, string sReleaseID, string sDownloadPath, string sFile, string sPackageURL, bool bIsPackageNotes)
        {
            mIsPackageNotes = bIsPackageNotes;
            Download(sProductID, sReleaseID, sDownloadPath, sFile, sPackageURL);
        }

        #region Public Methods


        /// <summary>
        /// Cancels through the Downloader directly, so it requires that Download has not yet
        /// released it.
        /// </summary>
        internal void Cancel()
        {
            mDownloader.Cancel();
        }

        /// <summary>
        /// Disposes the Downloader if it is still held and clears the reference, so repeated calls
        /// do nothing further.
        /// </summary>
        public void Dispose()
        {
            if (mDownloader != null)
            {
                mDownloader.Dispose();
            }
            mDownloader = null;
        }
        #endregion
    }
}
