using System;
using System.Collections.Generic;
using Drarotro.Hesiod.DataModel.Communication.Specific;

namespace Drarotro.Platform.WebInstaller.Core
{
    /// <summary>
    /// Progress of the current operation: a percentage and, when given, what is being done.
    /// </summary>
    public class StatusUpdateEventArgs : EventArgs
    {
        public StatusUpdateEventArgs(int progress)
            : this(progress, null)
        {
        }

        public StatusUpdateEventArgs(int progress, string message)
        {
            this.Progress = progress;
            this.Message = message;
        }

        public int Progress { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// A package download of one update: its product and release, the licences it is reported
    /// with, the server it comes from and, on failure, the error.
    /// </summary>
    public class DownloadEventArgs : EventArgs
    {
        public DownloadEventArgs(UpdateList.UpdatesRow update)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            this.ProductId = update.ProductID;
            this.ReleaseId = update.ReleaseID;
        }

        public DownloadEventArgs(UpdateList.UpdatesRow update, bool downloaded, bool updateRequired, string localPath, string notesFile, string packageFile, List<string> licenses)
            : this(update)
        {
            this.Downloaded = downloaded;
            this.UpdateRequired = updateRequired;
            this.LocalPath = localPath;
            this.NotesFile = notesFile;
            this.PackageFile = packageFile;
            this.Licenses = licenses;
        }

        public string ProductId { get; private set; }

        public string ReleaseId { get; private set; }

        public List<string> Licenses { get; set; }

        public string ServerId { get; set; }

        public Exception DownloadError { get; set; }

        public bool Downloaded { get; private set; }

        /// <summary>
        /// False when the package was not needed (the installed version is already as new).
        /// </summary>
        public bool UpdateRequired { get; private set; }

        public string LocalPath { get; private set; }

        public string NotesFile { get; private set; }

        public string PackageFile { get; private set; }
    }

    /// <summary>
    /// The install of one update, reported with its licences and, on failure, the error.
    /// </summary>
    public class InstallEventArgs : EventArgs
    {
        public List<string> LicenseIds { get; set; }

        public string ReleaseId { get; set; }

        public string ProductId { get; set; }

        public string ProductName { get; set; }

        public Exception InstallError { get; set; }
    }
}
