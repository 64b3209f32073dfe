/*
 * Carries the releases put to the user for approval, and their dependencies, as a DataSet of two
 * keyed tables. Rows are added through AddUpdatesRow and AddUpdateDependenciesRow. Both pass their
 * arguments by position to UpdateColumns.AddRow, so the argument order must follow the column
 * order built in each constructor. The CreateInstance, GetRowType and NewRowFromBuilder overrides
 * make each table create its typed rows, which is why the casts in the add methods hold, and they
 * keep a copied or cloned table in its typed class.
 */
using System;
using System.Data;

namespace Drarotro.AutoUpdate.Core.Communication
{
    /// <summary>
    /// Typed DataSet of the approval exchange (Configuration\UpdateOUT.xml requests,
    /// Configuration\UpdateIN.xml answers): the releases asked about, with the user's choice, and
    /// their dependencies.
    /// </summary>
    public class UpdateAuthorization : DataSet
    {
        public UpdateAuthorization()
        {
            DataSetName = "UpdateAuthorization";
            Namespace = "http://tempuri.org/UpdateAuthorization.xsd";
            Updates = new UpdatesDataTable();
            UpdateDependencies = new UpdateDependenciesDataTable();
            Tables.Add(Updates);
            Tables.Add(UpdateDependencies);
        }

        public UpdatesDataTable Updates { get; private set; }

        public UpdateDependenciesDataTable UpdateDependencies { get; private set; }

        public class UpdatesDataTable : DataTable
        {
            public UpdatesDataTable() : base("Updates")
            {
                // Unlike the release layout in UpdateColumns.AddRelease, SeverityType is a string
                // column here, and so is ApprovalReasonID further down.
                UpdateColumns.Add(this, typeof(string), "ProductID", "ReleaseID", "UpdateType", "ReleaseTypeID", "Family", "Application", "Line",
                    "Major", "Minor", "Revision", "SetupType", "SeverityType", "SeverityDesc");
                UpdateColumns.Add(this, typeof(decimal), "FileSize");
                UpdateColumns.Add(this, typeof(DateTime), "ReleaseDate");
                UpdateColumns.Add(this, typeof(string), "ReleaseReason");
                UpdateColumns.Add(this, typeof(int), "UserChoiceType");
                UpdateColumns.Add(this, typeof(string), "NotesFile", "Version");
                UpdateColumns.Add(this, typeof(bool), "InstallationRequired");
                UpdateColumns.Add(this, typeof(string), "ApprovalReasonID", "ApprovalReasonText", "NotesURL", "FullName", "FamilyDescription", "LineDescription");
                UpdateColumns.Add(this, typeof(int), "InstallOrder");
                // Keyed, so that loading the set from its own reader (CommunicationManager) merges
                // rows instead of appending them.
                UpdateColumns.SetKey(this);
            }

            /// <summary>
            /// The 27 arguments fill the 27 columns in order: FileSize lands in the 14th column and
            /// InstallOrder in the last. Adding, removing or reordering a column in the constructor
            /// shifts every later value into the wrong column or makes its type conversion fail. A
            /// second row with the same ProductID and ReleaseID is rejected by the key when it is
            /// added.
            /// </summary>
            public UpdatesRow AddUpdatesRow(string ProductID, string ReleaseID, string UpdateType, string ReleaseTypeID, string Family, string Application, string Line,
                string Major, string Minor, string Revision, string SetupType, string SeverityType, string SeverityDesc, decimal FileSize, DateTime ReleaseDate,
                string ReleaseReason, int UserChoiceType, string NotesFile, string Version, bool InstallationRequired, string ApprovalReasonID, string ApprovalReasonText,
                string NotesURL, string FullName, string FamilyDescription, string LineDescription, int InstallOrder)
            {
                return (UpdatesRow)UpdateColumns.AddRow(this, ProductID, ReleaseID, UpdateType, ReleaseTypeID, Family, Application, Line, Major, Minor, Revision,
                    SetupType, SeverityType, SeverityDesc, FileSize, ReleaseDate, ReleaseReason, UserChoiceType, NotesFile, Version, InstallationRequired,
                    ApprovalReasonID, ApprovalReasonText, NotesURL, FullName, FamilyDescription, LineDescription, InstallOrder);
            }

            /// <summary>
            /// Count and GetEnumerator let callers count the table and use it directly in foreach;
            /// both work over its Rows.
            /// </summary>
            public int Count { get { return Rows.Count; } }

            public System.Collections.IEnumerator GetEnumerator() { return Rows.GetEnumerator(); }

            public void RemoveUpdatesRow(UpdatesRow row)
            {
                Rows.Remove(row);
            }

            /// <summary>
            /// DataTable calls CreateInstance when it clones or copies itself, so the copy is an
            /// UpdatesDataTable again.
            /// </summary>
            protected override DataTable CreateInstance() { return new UpdatesDataTable(); }
            protected override Type GetRowType() { return typeof(UpdatesRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdatesRow(builder); }
        }

        public class UpdateDependenciesDataTable : DataTable
        {
            public UpdateDependenciesDataTable() : base("UpdateDependencies")
            {
                UpdateColumns.AddDependency(this);
                // The key also includes DepProductID. A release may therefore list several
                // dependencies, but each dependency product only once, and a duplicate triple
                // fails when added.
                UpdateColumns.SetKey(this, "DepProductID");
            }

            public UpdateDependenciesRow AddUpdateDependenciesRow(string ProductID, string ReleaseID, string DepProductID, string DepMajor, string DepMinor, string DepRevision, string DepReason, string DepFamily, string DepLine, string DepApplication, string DepFullName)
            {
                return (UpdateDependenciesRow)UpdateColumns.AddRow(this, ProductID, ReleaseID, DepProductID, DepMajor, DepMinor, DepRevision, DepReason, DepFamily, DepLine, DepApplication, DepFullName);
            }

            public void RemoveUpdateDependenciesRow(UpdateDependenciesRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance() { return new UpdateDependenciesDataTable(); }
            protected override Type GetRowType() { return typeof(UpdateDependenciesRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UpdateDependenciesRow(builder); }
        }

        public class UpdatesRow : DataRow
        {
            /// <summary>
            /// The constructor is internal, so only the table creates these rows, through
            /// NewRowFromBuilder.
            /// </summary>
            internal UpdatesRow(DataRowBuilder builder) : base(builder) { }
        }

        public class UpdateDependenciesRow : DataRow
        {
            internal UpdateDependenciesRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
