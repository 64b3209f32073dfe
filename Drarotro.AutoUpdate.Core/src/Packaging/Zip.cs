/*
 * Extracts an archive by running unzip.exe from the Packaging subfolder of the given update folder
 * and waiting for it to finish. Every failure reaches the caller as a ZipException.
 */
using Drarotro.Hesiod.Core.ProcessHelper;
using System;
using System.IO;
using System.Text.RegularExpressions;

using MY_RP = Drarotro.AutoUpdate.Core.Properties.Resources;

namespace Drarotro.AutoUpdate.Core.Packaging
{
    public sealed class Zip
    {
        public static void Extract(string autoUpdateFolder,string FileToExtract, string DestinationFolder)
        {
            try
            {
                // Only the archive's directory is checked here, not the file itself, so a missing
                // file is left to the tool to report.
                if (!Directory.Exists(Path.GetDirectoryName(FileToExtract)))
                {
                    throw new ZipException(MY_RP.RES_Zip_FileNotFound, FileToExtract);
                }

                // autoUpdateFolder is joined to the path without a separator, so it must end with
                // a backslash.
                if (!File.Exists(autoUpdateFolder + @"Packaging\unzip.exe"))
                {
                    throw new ZipException(MY_RP.RES_Zip_EngineMissing + " [" + autoUpdateFolder + "\\Packaging\\unzip.exe]'", FileToExtract);
                }

                string FileName = autoUpdateFolder + @"Packaging\unzip.exe";
                string Arguments = "-x -qq -o " + QuoteArgument(FileToExtract) + " -d " + QuoteArgument(DestinationFolder);   

                int ExitCode = ProcessHelper.ExecuteSyncCommand(FileName, Arguments);
                if (ExitCode != 0) 
                {
                    throw new ZipException(FileToExtract, DestinationFolder, ExitCode);
                }
            }
            catch (ZipException)
            {
                // ZipExceptions raised above pass through unchanged; any other exception is
                // wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new ZipException(ex);
            }
        }

        private static string QuoteArgument(string value)
        {
            // Backslashes before a quote are doubled and the quote escaped, and trailing
            // backslashes are doubled so they cannot escape the closing quote; for example C:\out\
            // becomes "C:\out\\", and null becomes an empty quoted string.
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
