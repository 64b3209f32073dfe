/*
 * Holds one database's settings as plain settable values, plus the list of its files, which
 * callers fill with SqlDatabaseFileInfo entries.
 */
using System.Collections.Generic;

namespace Drarotro.SqlRepair.Engine
{
    /// <summary>
    /// Class describing each database
    /// </summary>
    public class SqlDatabaseInfo
    {
        public int DatabaseId { get; set; }
        public string Name { get; set; }
        public string RecoveryMode { get; set; }
        public int DBCompatibility { get; set; }
        public string PageVerifyOption { get; set; }
        public bool AutoCreateStats { get; set; }
        public bool AutoUpdateStats { get; set; }
        public bool AutoUpdateStatsAsync { get; set; }
        public bool ParameterizationForced { get; set; }
        public bool ReadCommittedSnapshot { get; set; }
        public bool AutoClose { get; set; }
        public bool AutoShrink { get; set; }
        /// <summary>
        /// A public field rather than a property, so callers can also replace the whole list, even
        /// with null.
        /// </summary>
        public List<SqlDatabaseFileInfo> Files;

        public SqlDatabaseInfo()
        {
            // Starts empty, so a new instance can take Files.Add calls without a null check.
            Files = new List<SqlDatabaseFileInfo>();
        }
    }
}
