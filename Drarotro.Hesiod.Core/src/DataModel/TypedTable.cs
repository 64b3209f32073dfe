/*
 * Base for the data set tables. The constructor adds one string column per name in the given
 * order, AddRow fills a row by those positions, and the indexer and enumerator return rows cast to
 * TRow. A TRow other than DataRow also needs NewRowFromBuilder overridden to return that type, or
 * those casts fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Drarotro.Hesiod.DataModel
{
    /// <summary>
    /// Base of the hand-written typed tables: string columns by name, typed rows by index and
    /// enumeration, as the generated typed DataSets offered them.
    /// </summary>
    public abstract class TypedTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
    {
        protected TypedTable(string tableName, params string[] stringColumns) : base(tableName)
        {
            foreach (string column in stringColumns)
            {
                Columns.Add(column, typeof(string));
            }
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        public TRow this[int index]
        {
            get { return (TRow)Rows[index]; }
        }

        protected TRow AddRow(params object[] values)
        {
            return (TRow)Rows.Add(values);
        }

        protected void RemoveRow(TRow row)
        {
            Rows.Remove(row);
        }

        /// <summary>
        /// Reports TRow to DataTable as the table's row type.
        /// </summary>
        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            foreach (TRow row in Rows)
            {
                yield return row;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
