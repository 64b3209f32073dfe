/*
 * Builds a DataSet named AppList with one Applications table of seven string columns.
 * AddApplicationsRow fills a row by position in column order, and GetApplicationUpdatesRequestv10
 * carries the set as XML text.
 */
using System;
using System.Data;

namespace Drarotro.Hesiod.DataModel.Communication.Specific
{
    /// <summary>
    /// The installed applications and versions sent to the Deployment Center when asking for their
    /// updates.
    /// </summary>
    public class AppList : DataSet
    {
        public AppList()
        {
            DataSetName = "AppList";
            Tables.Add(new ApplicationsDataTable());
        }

        /// <summary>
        /// Looks the table up by name on each call, and the cast holds for the table that the
        /// constructor added.
        /// </summary>
        public ApplicationsDataTable Applications => (ApplicationsDataTable)Tables["Applications"];

        public class ApplicationsDataTable : TypedTable<DataRow>
        {
            public ApplicationsDataTable() : base("Applications", "Family", "Application", "ProductID", "Line", "Major", "Minor", "Revision") { }

            public DataRow AddApplicationsRow(string family, string application, string productID, string line, string major, string minor, string revision)
            {
                return AddRow(family, application, productID, line, major, minor, revision);
            }
        }
    }
}
