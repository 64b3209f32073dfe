// STAND-IN for the DevExpress XtraGrid types that Drarotro.SqlRepair.Wizard's report step uses (GridControl, GridView,
// GridColumn, sort info, hit info, cell and menu events). DevExpress is not served by any registry;
// this grid is a WinForms DataGridView that shows a DataTable grouped by the view's first GroupCount
// sort columns, with expandable group rows, check-box columns, the row menu and cell tool tips. Only
// the members the report step and its Designer call are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid
{
    public class GridControl : Control, ISupportInitialize
    {
        internal readonly DataGridView Grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, RowHeadersVisible = false, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ShowCellToolTips = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window
        };
        private object dataSource;

        public GridControl()
        {
            Controls.Add(Grid);
            Grid.CellClick += (s, e) => View.ClickCell(e.RowIndex, e.ColumnIndex);
            Grid.RowPostPaint += (s, e) => View.PaintGroupRow(e);
            Grid.MouseMove += (s, e) => ToolTipController.DefaultController.ProcessMouseMove(this, e.Location);
            Grid.MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                DXPopupMenu menu = View.RaiseShowGridMenu(e.Location);
                if (menu.Items.Count == 0) return;
                var strip = new ContextMenuStrip();
                foreach (DXMenuItem item in menu.Items)
                    strip.Items.Add(item.Caption, null, (o, a) => item.PerformClick());
                strip.Show(Grid, e.Location);
            };
        }

        private GridView View { get { return (GridView)MainView; } }

        public BaseView MainView { get; set; }

        public BaseView FocusedView { get { return MainView; } }

        public List<RepositoryItem> RepositoryItems { get; } = new List<RepositoryItem>();

        public List<BaseView> ViewCollection { get; } = new List<BaseView>();

        /// <summary>A DataTable; setting it fills the main view.</summary>
        public object DataSource
        {
            get { return dataSource; }
            // Only a DataTable works here: Populate casts this value and throws for any other
            // source, while XtraGrid also binds lists and other data sources.
            set { dataSource = value; MainView.Populate(); }
        }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public abstract class BaseView : ISupportInitialize
    {
        public GridControl GridControl { get; set; }
        public string Name { get; set; }
        internal abstract void Populate();
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value) { RowHandle = rowHandle; Column = column; Value = value; }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object Value { get; }
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum GridMenuType { User, Column, Row }

    public delegate void GridMenuEventHandler(object sender, GridMenuEventArgs e);

    public class GridMenuEventArgs : EventArgs
    {
        public GridMenuType MenuType { get; internal set; }
        public DXPopupMenu Menu { get; internal set; }
    }

    /// <summary>
    /// Data rows have handles 0 to DataRowCount-1 in the shown (sorted) order; group rows have
    /// handles -1, -2, ... Rows are read and written straight in the bound DataTable.
    /// </summary>
    public class GridView : BaseView
    {
        private class GroupRow { public int Level; public string Text; public bool Expanded; }

        private List<DataRow> dataRows = new List<DataRow>();
        private readonly List<GroupRow> groups = new List<GroupRow>();
        private readonly List<int> handles = new List<int>();    // DataGridView row index -> row handle
        private List<GridColumn> shown = new List<GridColumn>(); // DataGridView column index -> column
        private int groupLevels;

        public GridColumnCollection Columns { get; } = new GridColumnCollection();
        public List<GridColumnSortInfo> SortInfo { get; } = new List<GridColumnSortInfo>();
        public int GroupCount { get; set; }
        public Control ActiveEditor { get; private set; }
        public int DataRowCount { get { return dataRows.Count; } }

        public event GridMenuEventHandler ShowGridMenu;
        public event CellValueChangedEventHandler CellValueChanging;

        private DataGridView Grid { get { return GridControl.Grid; } }

        internal override void Populate()
        {
            List<GridColumn> groupColumns = SortInfo.Take(GroupCount).Select(s => s.Column).ToList();
            groupLevels = groupColumns.Count;
            dataRows = ((DataTable)GridControl.DataSource).Rows.Cast<DataRow>().OrderBy(r => r, Comparer<DataRow>.Create((a, b) =>
            {
                foreach (GridColumnSortInfo s in SortInfo)
                {
                    // Values are compared as culture-ordered text, so "10" sorts before "9" and
                    // dates sort by their text; XtraGrid compares the typed values.
                    int c = string.Compare(a[s.Column.FieldName].ToString(), b[s.Column.FieldName].ToString(), StringComparison.CurrentCulture);
                    if (c != 0) return s.SortOrder == ColumnSortOrder.Descending ? -c : c;
                }
                return 0;
            })).ToList();

            shown = Columns.Where(c => c.Visible && !groupColumns.Contains(c)).OrderBy(c => c.VisibleIndex).ToList();
            Grid.Rows.Clear();
            Grid.Columns.Clear();
            foreach (GridColumn column in shown)
            {
                DataGridViewColumn gridColumn = column.ColumnEdit is RepositoryItemCheckEdit ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                gridColumn.HeaderText = column.Caption;
                gridColumn.FillWeight = column.Width;
                // Header clicks never resort the rows here; in XtraGrid a header click sorts by
                // that column unless sorting is turned off.
                gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                Grid.Columns.Add(gridColumn);
            }

            groups.Clear();
            handles.Clear();
            var path = new string[groupLevels];
            for (int handle = 0; handle < dataRows.Count; handle++)
            {
                DataRow row = dataRows[handle];
                bool changed = handle == 0;
                for (int level = 0; level < groupLevels; level++)
                {
                    string key = row[groupColumns[level].FieldName].ToString();
                    if (!changed && key == path[level]) continue;
                    changed = true;
                    path[level] = key;
                    groups.Add(new GroupRow { Level = level, Text = groupColumns[level].Caption + ": " + key });
                    handles.Add(-groups.Count);
                    Grid.Rows.Add();
                }
                handles.Add(handle);
                Grid.Rows.Add(shown.Select(c => row[c.FieldName]).ToArray());
            }
            ShowExpandedRows();
        }

        /// <summary>Groups start collapsed; a click on a group row opens or closes it.</summary>
        public void ExpandAllGroups()
        {
            groups.ForEach(g => g.Expanded = true);
            ShowExpandedRows();
        }

        private void ShowExpandedRows()
        {
            var open = new bool[groupLevels + 1];
            open[0] = true;
            for (int i = 0; i < handles.Count; i++)
            {
                if (handles[i] >= 0)
                {
                    Grid.Rows[i].Visible = open[groupLevels];
                    continue;
                }
                GroupRow group = groups[-handles[i] - 1];
                Grid.Rows[i].Visible = open[group.Level];
                open[group.Level + 1] = open[group.Level] && group.Expanded;
            }
        }

        internal void PaintGroupRow(DataGridViewRowPostPaintEventArgs e)
        {
            if (handles[e.RowIndex] >= 0) return;
            GroupRow group = groups[-handles[e.RowIndex] - 1];
            var bounds = new Rectangle(e.RowBounds.X, e.RowBounds.Y, Grid.ClientSize.Width, e.RowBounds.Height - 1);
            e.Graphics.FillRectangle(SystemBrushes.Control, bounds);
            bounds.X += 4 + 16 * group.Level;
            TextRenderer.DrawText(e.Graphics, (group.Expanded ? "- " : "+ ") + group.Text, Grid.Font, bounds, SystemColors.ControlText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// A click on a group row opens or closes it; on an editable check cell it opens a
        /// CheckEdit that already holds the new value, raises CellValueChanging with it and stores it.
        /// </summary>
        internal void ClickCell(int rowIndex, int columnIndex)
        {
            if (rowIndex < 0 || columnIndex < 0) return;
            int handle = handles[rowIndex];
            if (handle < 0)
            {
                GroupRow group = groups[-handle - 1];
                group.Expanded = !group.Expanded;
                ShowExpandedRows();
                return;
            }
            GridColumn column = shown[columnIndex];
            if (!(column.ColumnEdit is RepositoryItemCheckEdit) || !column.OptionsColumn.AllowEdit) return;
            bool value = !true.Equals(GetRowCellValue(handle, column));
            ActiveEditor = new CheckEdit { Checked = value };
            CellValueChanging?.Invoke(this, new CellValueChangedEventArgs(handle, column, value));
            SetRowCellValue(handle, column.FieldName, value);
            ActiveEditor = null;
        }

        internal DXPopupMenu RaiseShowGridMenu(Point location)
        {
            DataGridView.HitTestInfo hit = Grid.HitTest(location.X, location.Y);
            var e = new GridMenuEventArgs
            {
                Menu = new DXPopupMenu(),
                MenuType = hit.Type == DataGridViewHitTestType.Cell ? GridMenuType.Row : hit.Type == DataGridViewHitTestType.ColumnHeader ? GridMenuType.Column : GridMenuType.User
            };
            ShowGridMenu?.Invoke(this, e);
            return e.Menu;
        }

        public GridHitInfo CalcHitInfo(Point point)
        {
            DataGridView.HitTestInfo hit = Grid.HitTest(point.X, point.Y);
            var info = new GridHitInfo();
            // A point outside a cell, including a column header, gives RowHandle 0 and a null
            // Column, which reads like the first data row; XtraGrid reports an invalid row handle
            // there.
            if (hit.Type != DataGridViewHitTestType.Cell) return info;
            info.RowHandle = handles[hit.RowIndex];
            info.Column = shown[hit.ColumnIndex];
            info.InRowCell = info.RowHandle >= 0;
            return info;
        }

        public object GetRowCellValue(int rowHandle, GridColumn column)
        {
            return GetRowCellValue(rowHandle, column.FieldName);
        }

        public object GetRowCellValue(int rowHandle, string fieldName)
        {
            // A group row handle gives null here, where XtraGrid returns the group's value for its
            // grouping column.
            return rowHandle >= 0 && rowHandle < dataRows.Count ? dataRows[rowHandle][fieldName] : null;
        }

        public string GetRowCellDisplayText(int rowHandle, string fieldName)
        {
            return Convert.ToString(GetRowCellValue(rowHandle, fieldName));
        }

        public void SetRowCellValue(int rowHandle, string fieldName, object value)
        {
            dataRows[rowHandle][fieldName] = value;
            int columnIndex = shown.FindIndex(c => c.FieldName == fieldName);
            if (columnIndex >= 0)
                Grid.Rows[handles.IndexOf(rowHandle)].Cells[columnIndex].Value = value;
        }
    }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    public class GridHitInfo
    {
        public bool InRowCell { get; internal set; }
        public int RowHandle { get; internal set; }
        public GridColumn Column { get; internal set; }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public class GridColumn
    {
        public string Name { get; set; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// Visible and VisibleIndex are independent here, and a new column shows by default; in
        /// XtraGrid a new column is hidden (VisibleIndex -1) and Visible follows VisibleIndex.
        /// </summary>
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; }
        /// <summary>The grid fills its width; columns share it in proportion to their Width.</summary>
        public int Width { get; set; } = 75;
        public RepositoryItem ColumnEdit { get; set; }
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
        public override string ToString() { return FieldName; }
    }

    public class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
    }

    /// <summary>This grid has no auto-filter row; the setting is kept only.</summary>
    public class OptionsColumnFilter
    {
        public bool AllowAutoFilter { get; set; } = true;
    }

    public class GridColumnCollection : List<GridColumn>
    {
        public GridColumn this[string fieldName] { get { return Find(c => c.FieldName == fieldName); } }
    }

    public class GridColumnSortInfo
    {
        public GridColumnSortInfo(GridColumn column, ColumnSortOrder sortOrder) { Column = column; SortOrder = sortOrder; }
        public GridColumn Column { get; }
        public ColumnSortOrder SortOrder { get; }
    }
}
