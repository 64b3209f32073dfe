/*
 * Builds the columns and keys of the typed tables in this namespace, so that tables stored in
 * different files share one layout. Constructors call the Add helpers first and SetKey last,
 * because the key looks columns up by name. AddRow fills a new row by position from values given
 * in column order.
 */
using System;
using System.Data;
using System.Linq;

namespace Drarotro.AutoUpdate.Core.Communication
{
    /// <summary>
    /// Column layouts shared by the hand-written typed DataSets of this namespace (no .xsd exists):
    /// the columns their callers read and write.
    /// </summary>
    internal static class UpdateColumns
    {
        internal static void Add(DataTable table, Type type, params string[] names)
        {
            // Columns are appended in the order of the names given, and AddRow and the typed
            // Add...Row methods depend on that order. A name already in the table makes
            // Columns.Add throw DuplicateNameException.
            foreach (string name in names)
                table.Columns.Add(name, type);
        }

        /// <summary>
        /// A release as the update database holds it.
        /// </summary>
        internal static void AddRelease(DataTable table)
        {
            Add(table, typeof(string), "ProductID", "ReleaseID", "UpdateType", "ReleaseTypeID", "Family", "Application", "Line",
                "Major", "Minor", "Revision", "SetupType");
            Add(table, typeof(int), "SeverityType");
            Add(table, typeof(string), "SeverityDesc");
            Add(table, typeof(decimal), "FileSize");
            Add(table, typeof(DateTime), "ReleaseDate");
            Add(table, typeof(string), "ReleaseReason");
            Add(table, typeof(bool), "InstallationRequired");
            Add(table, typeof(int), "ApprovalReasonID");
            Add(table, typeof(string), "ApprovalReasonText", "FullName", "FamilyDescription", "LineDescription");
            Add(table, typeof(int), "InstallOrder");
            Add(table, typeof(bool), "PreApprovedUpdate");
            Add(table, typeof(string), "FileCheckSum");
            Add(table, typeof(bool), "Cancelled");
            Add(table, typeof(string), "CancellationReason");
            Add(table, typeof(bool), "Offline");
            Add(table, typeof(string), "AnnouncementText");
        }

        internal static void AddDependency(DataTable table)
        {
            Add(table, typeof(string), "ProductID", "ReleaseID", "DepProductID", "DepMajor", "DepMinor", "DepRevision",
                "DepReason", "DepFamily", "DepLine", "DepApplication", "DepFullName");
        }

        internal static void SetKey(DataTable table, params string[] extraKeyColumns)
        {
            // The key is ProductID and ReleaseID followed by any extras in the given order;
            // SetKey(t, "DepProductID") gives a three-column key. Setting PrimaryKey also makes
            // those columns unique together and makes them refuse nulls.
            table.PrimaryKey = new[] { "ProductID", "ReleaseID" }.Concat(extraKeyColumns).Select(name => table.Columns[name]).ToArray();
        }

        internal static DataRow AddRow(DataTable table, params object[] values)
        {
            DataRow row = table.NewRow();
            // Values are assigned by position, and more values than columns throws
            // ArgumentException. The key is only checked when the row is added on the next line.
            row.ItemArray = values;
            table.Rows.Add(row);
            return row;
        }
    }
}
