/*
 * Carries unzip failures out of Zip.Extract. Its constructors cover three cases: wrapping an
 * unexpected exception under a fixed message, adding the archive path to a message, or formatting
 * the archive, destination and exit code into the message and keeping all three.
 */
using Drarotro.AutoUpdate.Core.Properties;

using System;

namespace Drarotro.AutoUpdate.Core.Packaging
{
    public class ZipException : Exception
    {
        private string fileToExtract;
        private string destinationFolder;
        private int exitCode;

        public ZipException(string message) : base(message)
        {
        }

        public ZipException(Exception ex) : base(Resources.RES_ZipException_ErrorUnzippingFile, ex)
        {
        }

        public ZipException(string message, string sFileToExtract) : this(message)
        {
            fileToExtract = sFileToExtract;
        }

        /// <summary>
        /// The resource is a format string that takes the archive as {0}, the destination as {1}
        /// and the exit code as {2}.
        /// </summary>
        public ZipException(string sFileToExtract, string sDestinationFolder, int ExitCode) : this(string.Format(Resources.RES_ZipException_ErrorExtractingFileToDestiny, sFileToExtract, sDestinationFolder, ExitCode))
        {
            fileToExtract = sFileToExtract;
            destinationFolder = sDestinationFolder;
            exitCode = ExitCode;
        }
    }
}
