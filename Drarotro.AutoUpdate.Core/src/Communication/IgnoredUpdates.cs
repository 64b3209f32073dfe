/*
 * Keeps the releases a user chose to ignore, in a DataSet built from the shared layouts in
 * UpdateColumns. The ignored table has the full release columns plus a Status and is keyed by
 * ProductID and ReleaseID. It borrows the unkeyed dependency table of UpdatesDataBase. Lookups go
 * through FindByProductIDReleaseID, and the overrides make every row the table creates an
 * UpdatesIgnoredRow.
 */
using System;
using System.Data;

namespace Drarotro.AutoUpdate.Core.Communication
{
    /// <summary>
    /// Typed DataSet of the ignored updates (Configuration\IgnoredUpdates.xml): one UpdatesIgnored
    /// row per release, keyed by ProductID and ReleaseID, with the status it was ignored in.
    /// </summary>
    public class IgnoredUpdates : DataSet
    {
        public IgnoredUpdates()
        {
            DataSetName = "IgnoredUpdates";
            Namespace = "http://tempuri.org/IgnoredUpdates.xsd";
            UpdatesIgnored = new UpdatesIgnoredDataTable();
            Tables.Add(UpdatesIgnored);
            UpdateDependencies = new UpdatesDataBase.UpdateDependenciesDataTable();
            Tables.Add(UpdateDependencies);
        }

        public UpdatesIgnoredDataTable UpdatesIgnored { get; private set; }

        public UpdatesDataBase.UpdateDependenciesDataTable UpdateDependencies { get; private set; }

        public class UpdatesIgnoredDataTable : DataTable
        {
            public UpdatesIgnoredDataTable() : base("UpdatesIgnored")
            {
                UpdateColumns.AddRelease(this);
                UpdateColumns.Add(this, typeof(int), "Status");
                // The key must be set after the columns exist. Once set, adding a second row for
                // the same product and release fails with a ConstraintException.
                UpdateColumns.SetKey(this);
            }

            public UpdatesIgnoredRow FindByProductIDReleaseID(string ProductID, string ReleaseID)
            {
                // Returns null when no row has that pair of values.
                return (UpdatesIgnoredRow)Rows.Find(new object[] { ProductID, ReleaseID });
            }

            protected override DataTable CreateInstance() { return new UpdatesIgnoredDataTable(); }
            protected override Type GetRowType() { return typeof(UpdatesIgnoredRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdatesIgnoredRow(builder); }
        }

        public class UpdatesIgnoredRow : DataRow
        {
            internal UpdatesIgnoredRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
