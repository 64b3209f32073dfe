/*
 * Checks a server for a newer copy of the running setup executable, downloads it, and then either
 * launches it or replaces the original with it. CheckForNewSetupVersion sends a HEAD request to
 * LatestSetupUrl and walks up parent processes to find the root setup. It compares the server's
 * Last-Modified value with that file's timestamp and records the file's path.
 * ExecuteSetupAutoUpdate then downloads the file with a GET into a WebInstallerUpdate folder. In
 * update mode it needs that earlier true result, because only CheckForNewSetupVersion sets
 * originalSetupFilePath.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Xml.Linq;
using Drarotro.Platform.WebInstaller.Core.Properties;

namespace Drarotro.Platform.WebInstaller.Core
{
    public class SetupAutoUpdateManager : IDisposable
    {
        private bool disposed;
        /// <summary>
        /// Root configuration element. Both HTTP methods read LatestSetupUrl and the proxyConfig
        /// attribute family from it.
        /// </summary>
        private XElement modulesConfig;
        /// <summary>
        /// Bare executable name. It is compared with the root process's main module name and is
        /// also used as the downloaded file's name.
        /// </summary>
        private string setupFileName;
        /// <summary>
        /// Set by DownloadNewSetupFile to the WebInstallerUpdate folder plus setupFileName.
        /// </summary>
        private string targetSetupFilePath;
        private string originalSetupFilePath;
        private Logger log;
        /// <summary>
        /// False selects the launch-only path and true selects the replace-and-relaunch path in
        /// ExecuteSetupAutoUpdate.
        /// </summary>
        private bool isUpdateMode;

        public SetupAutoUpdateManager(Logger log, XElement modulesConfig, string setupFileName, bool isUpdateMode)
        {
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }
            if (modulesConfig == null)
            {
                throw new ArgumentNullException("modulesConfig");
            }
            // Whitespace-only names such as "  " are also rejected, reported as
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(setupFileName))
            {
                throw new ArgumentNullException("setupFileName");
            }

            this.log = log;
            this.modulesConfig = modulesConfig;
            this.setupFileName = setupFileName;
            this.isUpdateMode = isUpdateMode;
        }

        #region Setup AutoUpdate methods

        /// <summary>
        /// Method for setup auto update - update executable
        /// </summary>
        /// <returns>True is success, false otherwise</returns>
        public bool ExecuteSetupAutoUpdate()
        {
            bool returnCode = false;

            // A failed download is already logged by DownloadNewSetupFile and yields false here,
            // with no process started.
            bool resultDownload = DownloadNewSetupFile();

            if (resultDownload)
            {
                if (!isUpdateMode)
                {
                    // Only the first license file found in the startup folder is copied. File.Copy
                    // without overwrite throws if a file of that name already sits beside the
                    // download, and nothing here catches it.
                    string[] licFile = Directory.GetFiles(Application.StartupPath, "*.lic");
                    if(licFile.Length > 0)
                    {
                        FileInfo fileInfo = new FileInfo(licFile[0]);
                        string dirToConcat = Path.GetDirectoryName(Path.GetFullPath(targetSetupFilePath));
                        File.Copy(licFile[0], Path.Combine(dirToConcat, fileInfo.Name));
                    }
                    // install mode - no need to replace
                    Process.Start(targetSetupFilePath);
                }
                else
                {
                    // create batch command to copy setup file to original path after it closes
                    ProcessStartInfo startinfo =
                        new ProcessStartInfo("cmd.exe");

                    // When IsWindowsXP returns true, a robocopy.exe written from the embedded
                    // resource is used. Otherwise cmd resolves robocopy from the search path.
                    if (new Win32Api().IsWindowsXP())
                    {
                        File.WriteAllBytes(AppDomain.CurrentDomain.BaseDirectory + @"robocopy.exe", Resources.robocopy);

                        // The whole command is wrapped in one extra pair of quotes because it
                        // begins with a quoted executable path. cmd /C strips that outer pair,
                        // which leaves the quoting of each path argument intact.
                        startinfo.Arguments = @"/C """"" + AppDomain.CurrentDomain.BaseDirectory + @"robocopy.exe"" /W:2  """ +
                                              Path.GetDirectoryName(targetSetupFilePath) + @""" """ +
                                              Path.GetDirectoryName(originalSetupFilePath) + @""" """ + setupFileName +
                                              @""" & """ + originalSetupFilePath + @"""""";
                    }
                    else
                    {
                        // With target C:\P\WebInstallerUpdate\Setup.exe and original
                        // C:\Q\Setup.exe this builds: /C robocopy /W:2  "C:\P\WebInstallerUpdate"
                        // "C:\Q" "Setup.exe" & "C:\Q\Setup.exe". The & starts the replaced file
                        // whatever robocopy returns, and /W:2 makes robocopy wait two seconds
                        // between retries while the target is locked.
                        startinfo.Arguments = "/C robocopy /W:2  \"" + Path.GetDirectoryName(targetSetupFilePath) +
                                        "\" \"" + Path.GetDirectoryName(originalSetupFilePath) + "\" \"" + setupFileName + "\" & \"" +
                                        originalSetupFilePath + "\"";
                    }
                    
                    // Redirecting standard streams requires UseShellExecute to be false.
                    // CreateNoWindow keeps the console hidden.
                    startinfo.UseShellExecute = false;
                    startinfo.RedirectStandardInput = true;
                    startinfo.RedirectStandardOutput = true;
                    startinfo.CreateNoWindow = true;
                    startinfo.WindowStyle = ProcessWindowStyle.Hidden;

                    Process.Start(startinfo);
                }
                // True only means a process was started, not that the copy or launch it performs
                // succeeded.
                returnCode = true;
            }
            return returnCode;
        }

        /// <summary>
        /// Downloads a new setup file with the same name as the current file, to the WebInstallerUpdate folder on installation/update folders
        /// </summary>
        /// <returns>True if file downloaded, false otherwise</returns>
        private bool DownloadNewSetupFile()
        {
            bool returnCode = false;
            // Evaluated before the try block, so a missing LatestSetupUrl attribute or a malformed
            // URL throws to the caller instead of returning false.
            Uri url = Environment.GetCommandLineArgs().Contains("-debug") == false ? new Uri(modulesConfig.Attribute("LatestSetupUrl").Value) : new Uri(modulesConfig.Attribute("LatestSetupUrl").Value);
            try
            {
                //Prepare web request...
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                // Authenticates to the server as the current Windows user.
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Method = "GET";

                #region proxy support
                // Only the presence of proxyConfig matters here; its value is never read.
                if (modulesConfig.Attribute("proxyConfig") != null)
                {
                    // A missing server or port attribute, or a port that is not an integer, throws
                    // inside the try and turns into a false result.
                    WebProxy proxy = new WebProxy(modulesConfig.Attribute("proxyConfig_Server").Value, Convert.ToInt32(modulesConfig.Attribute("proxyConfig_Port").Value, CultureInfo.InvariantCulture));

                    if (modulesConfig.Attribute("proxyConfig_User") != null)
                    {
                        // Once proxyConfig_User is present, proxyConfig_Password and
                        // proxyConfig_Domain must also exist, or reading .Value throws and the
                        // download fails.
                        proxy.Credentials = new NetworkCredential(modulesConfig.Attribute("proxyConfig_User").Value, modulesConfig.Attribute("proxyConfig_Password").Value, modulesConfig.Attribute("proxyConfig_Domain").Value);
                    }
                    else
                    {
                        proxy.UseDefaultCredentials = true;
                    }
                    // Sets the process-wide default proxy, which also affects other WebRequest
                    // instances created later in the AppDomain.
                    WebRequest.DefaultWebProxy = proxy;
                }
                #endregion

                // GetResponse throws WebException on an error status, which the catch below turns
                // into false.
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    //New file is present, download ...
                    DirectoryInfo dirInfo = Directory.CreateDirectory(new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName + @"\WebInstallerUpdate");
                    // For a current directory of C:\Prog\Setup this yields
                    // C:\Prog\WebInstallerUpdate\<setupFileName>.
                    targetSetupFilePath = dirInfo.FullName + @"\" + setupFileName;
                    using (Stream stream = File.Create(targetSetupFilePath))
                    {
                        using (Stream dataStream = response.GetResponseStream())
                        {
                            // File.Create truncates any earlier download of the same name, and the
                            // whole response body is streamed into it.
                            dataStream.CopyTo(stream);
                        }
                    }
                }

                returnCode = true;
            }
            catch (Exception)
            {
                // The exception itself is discarded; only the generic resource message is logged.
                log.LogEvent(Resources.RES_NewSetupVersionDownloadFailed);
                returnCode = false;
            }

            return returnCode;
        }

        /// <summary>
        /// Verifies is there a newer version of the executing setup on the server, by comparing File-LastModified dates
        /// </summary>
        /// <returns>True if file is more recent, false otherwise</returns>
        public bool CheckForNewSetupVersion()
        {
            bool returnCode = false;

            Uri url = Environment.GetCommandLineArgs().Contains("-debug") == false ? new Uri(modulesConfig.Attribute("LatestSetupUrl").Value) : new Uri(modulesConfig.Attribute("LatestSetupUrl").Value);
            try
            {
            //Prepare web request...
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Credentials = CredentialCache.DefaultCredentials;
            // HEAD fetches headers only, which is enough to read Last-Modified without downloading
            // the file.
            request.Method = "HEAD";

            #region proxy support
            if (modulesConfig.Attribute("proxyConfig") != null)
            {
                WebProxy proxy = new WebProxy(modulesConfig.Attribute("proxyConfig_Server").Value, Convert.ToInt32(modulesConfig.Attribute("proxyConfig_Port").Value, CultureInfo.InvariantCulture));

                if (modulesConfig.Attribute("proxyConfig_User") != null)
                {
                    proxy.Credentials = new NetworkCredential(modulesConfig.Attribute("proxyConfig_User").Value, modulesConfig.Attribute("proxyConfig_Password").Value, modulesConfig.Attribute("proxyConfig_Domain").Value);
                }
                else
                {
                    proxy.UseDefaultCredentials = true;
                }
                WebRequest.DefaultWebProxy = proxy;
            }
            #endregion

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // If no root setup process is found, the method returns false without
                    // comparing dates.
                    FileInfo setupFile = GetCurrentSetupVersion();
                    if (setupFile != null)
                    {
                        List<string> formats = new List<string>() { "ddd, dd MMM yyyy HH:mm:ss 'GMT'", "ddd, dd MMM yyyy HH:mm:ss 'UTC'" };

                        // Accepts the "ddd, dd MMM yyyy HH:mm:ss" form ending in GMT or UTC. A
                        // missing header or any other format throws and ends as false. With
                        // AssumeUniversal alone the result is converted to local time, which
                        // matches the local LastWriteTime it is compared with.
                        DateTime redirectVersion = DateTime.ParseExact(response.Headers.GetValues("Last-Modified")[0], formats.ToArray(), DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal);

                        // The comparison is strict, so equal timestamps count as up to date.
                        if (setupFile.LastWriteTime < redirectVersion)
                        {
                            returnCode = true;
                            // The only assignment of originalSetupFilePath, which the update-mode
                            // branch of ExecuteSetupAutoUpdate needs.
                            originalSetupFilePath = setupFile.FullName;
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Network, header, parse and process-lookup failures all collapse to "no newer
                // version".
                returnCode = false;
            }
            return returnCode;
        }

        /// <summary>
        /// Obtains a reference to the file that is being executed
        /// </summary>
        /// <returns>FileInfo of the executing file</returns>
        private FileInfo GetCurrentSetupVersion()
        {
            FileInfo setupVersion = null;

            // get current process and its pid
            var thisProcess = Process.GetCurrentProcess();
            var pid = thisProcess.Id;

            // WebInstaller can spawn other processes as well, like the pre-installer (installer) or 
            // the extractor (updated). Must keep traveling up parent processes until we find the root one.
            while(thisProcess.ProcessName.Contains("Drarotro.WebInstaller.PreInstaller") ||
                thisProcess.ProcessName.Equals("Drarotro.Platform.WebInstaller", StringComparison.OrdinalIgnoreCase) ||
                thisProcess.ProcessName.Contains("WEXTRACT"))
            {
                // Each pass replaces thisProcess with its parent. If that parent has exited,
                // GetProcessById throws ArgumentException, which reaches the catch in
                // CheckForNewSetupVersion.
                pid = NativeMethods.ParentProcessId(pid);
                thisProcess = Process.GetProcessById(pid);
            }
            // found a known process
            if (thisProcess.MainModule.ModuleName.Equals(setupFileName, StringComparison.OrdinalIgnoreCase))
            {
                // Only a root process whose main module name equals setupFileName, ignoring case,
                // yields a file; any other root leaves the result null.
                setupVersion = new FileInfo(thisProcess.MainModule.FileName);
            }

            return setupVersion;
        }

        #endregion
        
        #region Destruction

        /// <summary>
        /// Releases resources being used by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources being used by this object.
        /// </summary>
        /// <param name="disposing">true when called from <see cref="Dispose"/>, false when called by the destructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Nothing done here
            }

            // Nothing is released; the flag only records that disposal happened and is set on
            // every call.
            this.disposed = true;
        }

        #endregion
    }
}
