/*
 * Records deployed releases in a DataSet with two tables. The history table uses the release
 * layout of UpdateColumns plus a DeployedDate, keyed by ProductID and ReleaseID. Beside it sits an
 * unkeyed dependency table with the same layout as the database's. The overrides make both tables
 * create their typed rows and stay typed when cloned.
 */
using System;
using System.Data;

namespace Drarotro.AutoUpdate.Core.Communication
{
    /// <summary>
    /// Typed DataSet of the deployed-updates history (Configuration\UpdateHistory.xml): one Update
    /// row per deployed release, keyed by ProductID and ReleaseID, with the date it was deployed,
    /// and its dependencies.
    /// </summary>
    public class UpdatesHistory : DataSet
    {
        public UpdatesHistory()
        {
            DataSetName = "UpdatesHistory";
            Namespace = "http://tempuri.org/UpdatesHistory.xsd";
            Update = new UpdateDataTable();
            UpdateDependencies = new UpdateDependenciesDataTable();
            Tables.Add(Update);
            Tables.Add(UpdateDependencies);
        }

        public UpdateDataTable Update { get; private set; }

        public UpdateDependenciesDataTable UpdateDependencies { get; private set; }

        public class UpdateDataTable : DataTable
        {
            public UpdateDataTable() : base("Update")
            {
                UpdateColumns.AddRelease(this);
                UpdateColumns.Add(this, typeof(DateTime), "DeployedDate");
                // With the key in place, a release appears at most once in the history. Adding it
                // again fails unless the existing row is removed first, for example with
                // RemoveUpdateRow.
                UpdateColumns.SetKey(this);
            }

            public void RemoveUpdateRow(UpdateRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance() { return new UpdateDataTable(); }
            protected override Type GetRowType() { return typeof(UpdateRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdateRow(builder); }
        }

        public class UpdateDependenciesDataTable : DataTable
        {
            public UpdateDependenciesDataTable() : base("UpdateDependencies")
            {
                // There is no key here, and no relation ties this table to the history table.
                // Removing a release's history row therefore leaves its dependency rows in place.
                UpdateColumns.AddDependency(this);
            }

            public void RemoveUpdateDependenciesRow(UpdateDependenciesRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance() { return new UpdateDependenciesDataTable(); }
            protected override Type GetRowType() { return typeof(UpdateDependenciesRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdateDependenciesRow(builder); }
        }

        public class UpdateRow : DataRow
        {
            internal UpdateRow(DataRowBuilder builder) : base(builder) { }
        }

        public class UpdateDependenciesRow : DataRow
        {
            internal UpdateDependenciesRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
