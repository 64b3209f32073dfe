/*
 * Models the engine's update database as a DataSet of four tables: releases, per-release status,
 * dependencies and download servers. The tables all carry ProductID and ReleaseID columns, but no
 * relations tie them together. Only UpdateStatus has a key, so only it can be searched with
 * FindByProductIDReleaseID, while the release, dependency and server tables accept duplicate rows.
 * Every table overrides CreateInstance so that clones stay typed, and all tables except the
 * servers table create typed rows.
 */
using System.Data;

namespace Drarotro.AutoUpdate.Core.Communication
{
    /// <summary>
    /// Typed DataSet of the update engine's database (Configuration\UpdatesList.xml): releases,
    /// their status, dependencies and download servers.
    /// </summary>
    public class UpdatesDataBase : DataSet
    {
        public UpdatesDataBase()
        {
            DataSetName = "UpdatesDataBase";
            Namespace = "http://tempuri.org/UpdatesDataBase.xsd";
            Updates = new UpdatesDataTable();
            UpdateStatus = new UpdateStatusDataTable();
            UpdateDependencies = new UpdateDependenciesDataTable();
            UpdateServers = new UpdateServersDataTable();
            Tables.Add(Updates);
            Tables.Add(UpdateStatus);
            Tables.Add(UpdateDependencies);
            Tables.Add(UpdateServers);
        }

        public UpdatesDataTable Updates { get; private set; }

        public UpdateStatusDataTable UpdateStatus { get; private set; }

        public UpdateDependenciesDataTable UpdateDependencies { get; private set; }

        public UpdateServersDataTable UpdateServers { get; private set; }

        public class UpdatesDataTable : DataTable
        {
            public UpdatesDataTable() : base("Updates")
            {
                // No key is set on this table, so Rows.Find cannot be used on it and the same
                // release can appear more than once.
                UpdateColumns.AddRelease(this);
            }

            public int Count { get { return Rows.Count; } }

            public System.Collections.IEnumerator GetEnumerator() { return Rows.GetEnumerator(); }

            public void RemoveUpdatesRow(UpdatesRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance() { return new UpdatesDataTable(); }
            protected override System.Type GetRowType() { return typeof(UpdatesRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdatesRow(builder); }
        }

        public class UpdateStatusDataTable : DataTable
        {
            public UpdateStatusDataTable() : base("UpdateStatus")
            {
                UpdateColumns.Add(this, typeof(string), "ProductID", "ReleaseID");
                UpdateColumns.Add(this, typeof(int), "Status", "UserChoiceType");
                UpdateColumns.Add(this, typeof(string), "NotesFile", "NotesURL", "PackageFile");
                UpdateColumns.Add(this, typeof(bool), "PackageNotesDownloaded", "RequisitInstalled");
                // New status rows read false here instead of DBNull when no value is set.
                // PackageNotesDownloaded has no default, so it starts as DBNull.
                Columns["RequisitInstalled"].DefaultValue = false;
                // DownloadTries and NextServerNumber have no default either, so they read DBNull
                // on a new row until they are set.
                UpdateColumns.Add(this, typeof(int), "DownloadTries", "NextServerNumber");
                UpdateColumns.Add(this, typeof(string), "LastServerID", "InstallId", "DeployError", "DownloadError");
                // The key keeps at most one status row per release and is what lets
                // FindByProductIDReleaseID work.
                UpdateColumns.SetKey(this);
            }

            public UpdateStatusRow FindByProductIDReleaseID(string ProductID, string ReleaseID)
            {
                // Returns null when the release has no status row yet.
                return (UpdateStatusRow)Rows.Find(new object[] { ProductID, ReleaseID });
            }

            public void RemoveUpdateStatusRow(UpdateStatusRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance() { return new UpdateStatusDataTable(); }
            protected override System.Type GetRowType() { return typeof(UpdateStatusRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdateStatusRow(builder); }
        }

        public class UpdateDependenciesDataTable : DataTable
        {
            public UpdateDependenciesDataTable() : base("UpdateDependencies")
            {
                // There is no key here, so the same dependency can be added twice. The approval
                // exchange's dependency table, by contrast, rejects that.
                UpdateColumns.AddDependency(this);
            }

            public UpdateDependenciesRow AddUpdateDependenciesRow(string ProductID, string ReleaseID, string DepProductID, string DepMajor, string DepMinor, string DepRevision, string DepReason, string DepFamily, string DepLine, string DepApplication, string DepFullName)
            {
                // Arguments are written into the columns by position, so they must follow the
                // column list of AddDependency.
                return (UpdateDependenciesRow)UpdateColumns.AddRow(this, ProductID, ReleaseID, DepProductID, DepMajor, DepMinor, DepRevision, DepReason, DepFamily, DepLine, DepApplication, DepFullName);
            }

            public void RemoveUpdateDependenciesRow(UpdateDependenciesRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance() { return new UpdateDependenciesDataTable(); }
            protected override System.Type GetRowType() { return typeof(UpdateDependenciesRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdateDependenciesRow(builder); }
        }

        public class UpdateServersDataTable : DataTable
        {
            public UpdateServersDataTable() : base("UpdateServers")
            {
                UpdateColumns.Add(this, typeof(string), "ProductID", "ReleaseID", "ServerID", "PackageURL", "PackageNotes");
                UpdateColumns.Add(this, typeof(int), "Order");
            }

            /// <summary>
            /// Only CreateInstance is overridden, so the rows of this table are plain DataRow
            /// objects with no typed row class.
            /// </summary>
            protected override DataTable CreateInstance() { return new UpdateServersDataTable(); }
        }

        public class UpdatesRow : DataRow
        {
            internal UpdatesRow(DataRowBuilder builder) : base(builder) { }
        }

        public class UpdateStatusRow : DataRow
        {
            internal UpdateStatusRow(DataRowBuilder builder) : base(builder) { }
        }

        public class UpdateDependenciesRow : DataRow
        {
            internal UpdateDependenciesRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
