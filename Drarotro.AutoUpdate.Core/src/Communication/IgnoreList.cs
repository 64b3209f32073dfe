/*
 * Loads and saves the list of ignored updates as IgnoredUpdates.xml in the Configuration folder
 * under a given base path.
 */
using System.Data;
using System.IO;

namespace Drarotro.AutoUpdate.Core.Communication
{
    public sealed class IgnoreList
    {
        public IgnoreList()
        {

        }

        /// <summary>
        /// A missing file yields an empty IgnoredUpdates, and read errors are rethrown to the
        /// caller.
        /// </summary>
        public static IgnoredUpdates GetIgnoredUpdates(string autoUpdateConfigPath)
        {
            IgnoredUpdates updatesIgnored = new IgnoredUpdates();
            try
            {
				// Drops a trailing backslash so the joined path has a single separator: C:\App\
				// becomes C:\App.
				if (autoUpdateConfigPath.EndsWith("\\"))
					autoUpdateConfigPath = Path.GetDirectoryName(autoUpdateConfigPath);

				if (File.Exists(autoUpdateConfigPath + "\\Configuration\\IgnoredUpdates.xml"))
				{
					updatesIgnored.ReadXml(autoUpdateConfigPath + "\\Configuration\\IgnoredUpdates.xml", XmlReadMode.IgnoreSchema);
				}

            }
            catch (System.Exception)
            {
                throw;
            }
            return updatesIgnored;
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, for example a missing Configuration
        /// folder, which this method does not create.
        /// </summary>
        public static bool SaveIgnoredUpdates(string autoUpdateConfigPath, IgnoredUpdates ignoredUpdates)
        {
            try
            {
				if (autoUpdateConfigPath.EndsWith("\\"))
					autoUpdateConfigPath = Path.GetDirectoryName(autoUpdateConfigPath);

                ignoredUpdates.WriteXml(autoUpdateConfigPath + "\\Configuration\\IgnoredUpdates.xml", XmlWriteMode.WriteSchema);
                return true;
            }
            catch (System.Exception)
            {
            }
            return false;
        }
    }
}
