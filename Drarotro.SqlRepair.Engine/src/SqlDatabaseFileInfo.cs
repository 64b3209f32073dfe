/*
 * Holds one database file's settings as plain settable values with no logic, so nothing here
 * checks or converts them.
 */
namespace Drarotro.SqlRepair.Engine
{
    /// <summary>
    /// Class describing each database file
    /// </summary>
    public class SqlDatabaseFileInfo
    {
        public int FileId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public int FileType { get; set; }
        public int FileSize { get; set; }
        /// <summary>
        /// Kept beside Growth, but this type does not tie the two together.
        /// </summary>
        public bool PercenteGrowth { get; set; }
        public int Growth { get; set; }
        public int MaxSize { get; set; }
    }
}
