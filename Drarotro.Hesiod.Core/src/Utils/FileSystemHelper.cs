using System.IO;

namespace Drarotro.Hesiod.Core.Utils
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// Deletes every file directly inside the folder; subfolders are kept.
        /// </summary>
        public static void DeleteAllFiles(string directory)
        {
            foreach (string file in Directory.GetFiles(directory))
                File.Delete(file);
        }
    }
}
