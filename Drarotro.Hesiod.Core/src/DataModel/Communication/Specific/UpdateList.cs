/*
 * Holds the server's release list as a DataSet of three tables: Updates, UpdateServers with the
 * download locations, and UpdateDependencies. Updates and UpdateServers share the ReleaseID and
 * ProductID columns, and a dependency row names a ProductID and ReleaseID along with the Dep*
 * fields of the release it requires. The constructor adds no relations between the tables, so
 * callers match rows by those values themselves. Every column is a string, numbers and flags
 * included.
 */
using System;
using System.Data;

namespace Drarotro.Hesiod.DataModel.Communication.Specific
{
    /// <summary>
    /// The releases the Deployment Center answers with: the updates, the servers each release is
    /// downloaded from and the releases each one depends on.
    /// </summary>
    public class UpdateList : DataSet
    {
        public UpdateList()
        {
            DataSetName = "UpdateList";
            Tables.Add(new UpdatesDataTable());
            Tables.Add(new UpdateServersDataTable());
            Tables.Add(new UpdateDependenciesDataTable());
        }

        public UpdatesDataTable Updates => (UpdatesDataTable)Tables["Updates"];
        public UpdateServersDataTable UpdateServers => (UpdateServersDataTable)Tables["UpdateServers"];
        public UpdateDependenciesDataTable UpdateDependencies => (UpdateDependenciesDataTable)Tables["UpdateDependencies"];

        public class UpdatesDataTable : TypedTable<UpdatesRow>
        {
            /// <summary>
            /// Twenty-nine columns, all strings, so FileSize, InstallOrder or Major compare as text
            /// unless parsed; as text, "10" sorts before "9".
            /// </summary>
            public UpdatesDataTable() : base("Updates", "ProductID", "ReleaseID", "UpdateType", "ReleaseTypeID", "Family", "Application",
                "Line", "Major", "Minor", "Revision", "SetupType", "FileCheckSum", "FullName", "InstallOrder", "Cancelled", "CancelledReason",
                "SeverityType", "FileSize", "ReleaseDate", "InstallationRequired", "ApprovalReasonID", "SeverityDesc", "ReleaseReason",
                "ApprovalReasonText", "FamilyDescription", "LineDescription", "PreApprovedUpdate", "Offline", "AnnouncementText") { }

            /// <summary>
            /// Rows.Remove takes the row out of the table at once, so the index of every later row
            /// drops by one. A caller removing rows while walking by index has to step backwards.
            /// </summary>
            public void RemoveUpdatesRow(UpdatesRow row)
            {
                RemoveRow(row);
            }

            /// <summary>
            /// Needed so that rows come out as UpdatesRow, the TRow that the indexer, the
            /// enumerator and AddRow cast to.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new UpdatesRow(builder);
            }
        }

        /// <summary>
        /// Exposes fifteen of the twenty-nine columns; the rest are read through the column name.
        /// </summary>
        public class UpdatesRow : DataRow
        {
            internal UpdatesRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Each getter casts the cell to string, and a cell holding DBNull throws
            /// InvalidCastException, so these getters can read only cells that hold a value.
            /// </summary>
            public string ProductID => (string)this["ProductID"];
            public string ReleaseID => (string)this["ReleaseID"];
            public string UpdateType => (string)this["UpdateType"];
            public string ReleaseTypeID => (string)this["ReleaseTypeID"];
            public string Family => (string)this["Family"];
            public string Application => (string)this["Application"];
            public string Line => (string)this["Line"];
            public string Major => (string)this["Major"];
            public string Minor => (string)this["Minor"];
            public string Revision => (string)this["Revision"];
            public string SetupType => (string)this["SetupType"];
            public string FileCheckSum => (string)this["FileCheckSum"];
            public string FullName => (string)this["FullName"];
            public string InstallOrder => (string)this["InstallOrder"];
            public string Cancelled => (string)this["Cancelled"];
        }

        public class UpdateServersDataTable : TypedTable<UpdateServersRow>
        {
            /// <summary>
            /// Order is a string like every other column. ReleaseID and ProductID link each server
            /// row to its update row.
            /// </summary>
            public UpdateServersDataTable() : base("UpdateServers", "ReleaseID", "ServerID", "PackageURL", "PackageNotes", "ProductID", "Order") { }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new UpdateServersRow(builder);
            }
        }

        public class UpdateServersRow : DataRow
        {
            internal UpdateServersRow(DataRowBuilder builder) : base(builder) { }

            public string ServerID => (string)this["ServerID"];
            public string PackageURL => (string)this["PackageURL"];
            public string PackageNotes => (string)this["PackageNotes"];
        }

        public class UpdateDependenciesDataTable : TypedTable<UpdateDependenciesRow>
        {
            public UpdateDependenciesDataTable() : base("UpdateDependencies", "ProductID", "ReleaseID", "DepProductID", "DepMajor", "DepMinor",
                "DepRevision", "DepReason", "DepFamily", "DepLine", "DepApplication", "DepFullName") { }

            /// <summary>
            /// Removes the row at once, in the same way as RemoveUpdatesRow.
            /// </summary>
            public void RemoveUpdateDependenciesRow(UpdateDependenciesRow row)
            {
                RemoveRow(row);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new UpdateDependenciesRow(builder);
            }
        }

        public class UpdateDependenciesRow : DataRow
        {
            internal UpdateDependenciesRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Only the dependency's ProductID is typed; the other Dep* values are read by column
            /// name.
            /// </summary>
            public string DepProductID => (string)this["DepProductID"];
        }
    }
}
