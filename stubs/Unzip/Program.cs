// STAND-IN for the unzip.exe that the auto-update service ships in its Packaging folder and that
// Drarotro.AutoUpdate.Core's Zip.Extract runs as: unzip.exe -x -qq -o "ARCHIVE" -d "FOLDER". It extracts ARCHIVE into
// FOLDER, overwriting files already there; exit code 0 on success, 9 when the archive is missing
// (as Info-ZIP's unzip), 1 on any other error.
using System;
using System.IO;
using System.IO.Compression;

namespace Drarotro.Stubs.Unzip
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string archive = null, folder = Directory.GetCurrentDirectory();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-d")
                    folder = args[++i];
                else if (!args[i].StartsWith("-"))
                    archive = args[i];
            }

            if (archive == null || !File.Exists(archive))
                return 9;

            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string target = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(target, true);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
