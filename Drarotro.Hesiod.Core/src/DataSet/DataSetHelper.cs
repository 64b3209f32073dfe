/*
 * Builds a one-column table of the distinct values of a field. It sorts the source rows on that
 * field and keeps a value only when it differs from the previous kept value. ColumnEqual decides
 * equality, and two DBNull values count as equal.
 */
using System;
using System.Data;

namespace Drarotro.Hesiod.Core.DataSet
{
    public sealed class DataSetHelper
    {
        /// <summary>
        /// The new column takes the source column's type. If the field name is absent, the Columns
        /// lookup returns null and the call fails. Example: values B, A, B sort to A, B, B and
        /// yield the rows A and B.
        /// </summary>
        public static DataTable SelectDistinct(DataTable SourceTable, string TableName, string FieldName)
        {
            DataTable dt = new DataTable(TableName);
            dt.Columns.Add(FieldName, SourceTable.Columns[FieldName].DataType);
            object LastValue = null;
            foreach (DataRow dr in SourceTable.Select("", FieldName))
            {
                // This relies on the sort: equal values end up adjacent, so comparing only with
                // the last kept value is enough to drop every repeat.
                if (LastValue == null || !(ColumnEqual(LastValue, dr[FieldName])))
                {
                    LastValue = dr[FieldName];
                    dt.Rows.Add(new object[] { LastValue });
                }
            }
            return dt;
        }

        /// <summary>
        /// Works like the overload above, but only rows that pass filterExpression are considered.
        /// </summary>
        public static DataTable SelectDistinct(DataTable SourceTable, string TableName, string FieldName, string filterExpression)
        {
            DataTable dt = new DataTable(TableName);
            dt.Columns.Add(FieldName, SourceTable.Columns[FieldName].DataType);
            object LastValue = null;
            foreach (DataRow dr in SourceTable.Select(filterExpression, FieldName))
            {
                if (LastValue == null || !(ColumnEqual(LastValue, dr[FieldName])))
                {
                    LastValue = dr[FieldName];
                    dt.Rows.Add(new object[] { LastValue });
                }
            }
            return dt;
        }

        private static bool ColumnEqual(object A, object B)
        {
            if (A == DBNull.Value && B == DBNull.Value) return true;
            if (A == DBNull.Value || B == DBNull.Value) return false;
            
            return  (A.Equals(B));
        } 
    }
}
