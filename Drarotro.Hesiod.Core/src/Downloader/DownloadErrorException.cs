using System;

namespace Drarotro.Hesiod.Downloader
{
    /// <summary>
    /// A download that failed, with the message the Downloader reported.
    /// </summary>
    public class DownloadErrorException : Exception
    {
        public DownloadErrorException(string message) : base(message) { }
    }
}
