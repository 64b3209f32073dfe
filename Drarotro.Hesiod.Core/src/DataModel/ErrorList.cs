/*
 * Wraps a single Error table of four string columns (Type, Source, Message and Detail) in a
 * DataSet that the download and installation error requests carry.
 */
using System;
using System.Data;

namespace Drarotro.Hesiod.DataModel
{
    /// <summary>
    /// Errors reported to the Deployment Center with a download or installation error.
    /// </summary>
    public class ErrorList : DataSet
    {
        public ErrorList()
        {
            DataSetName = "ErrorList";
            Tables.Add(new ErrorDataTable());
        }

        public ErrorDataTable Error => (ErrorDataTable)Tables["Error"];

        public class ErrorDataTable : TypedTable<DataRow>
        {
            public ErrorDataTable() : base("Error", "Type", "Source", "Message", "Detail") { }

            /// <summary>
            /// Values go in by position, in the order of the parameters.
            /// </summary>
            public DataRow AddErrorRow(string type, string source, string message, string detail)
            {
                return AddRow(type, source, message, detail);
            }
        }
    }
}
