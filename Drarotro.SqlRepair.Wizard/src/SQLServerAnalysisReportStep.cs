/*
 * Shows the engine's analysis operations in a grouped grid so the user can choose which to apply,
 * and writes each choice back to the engine. Initialize copies every operation not marked Skip
 * into a DataTable keyed by operationId and binds it to the grid. From then on the table and
 * SqlEngine.AnalysisOperations are separate, so the checkbox handler and the three context-menu
 * actions each set the grid cell and then look up the matching operation by id to set its
 * ApplyScript. A tooltip handler shows the text of the row's tooltip column for any cell under the
 * mouse.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using Drarotro.SqlRepair.Engine;
using Drarotro.SqlRepair.Wizard.Properties;

namespace Drarotro.SqlRepair.Wizard
{
    public partial class SQLServerAnalysisReportStep : UserControl, IStep
    {
        private string notReadyMessage;

        /// <summary>
        /// Initializes a new instance of the <seealso cref="SQLServerAnalysisReportStep">SQLServerAnalysisReportStep</seealso> class.
        /// </summary>
        public SQLServerAnalysisReportStep()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Obtains the message when the step is not ready.
        /// </summary>
        public string NotReadyMessage
        {
            get { return Properties.Resources.RES_NoOperations; }
        }

        /// <summary>
        /// Determines if the step has ended.
        /// </summary>
        public bool Ready
        {
            // True when the engine holds at least one analysis operation, counting those marked
            // Skip, which Initialize leaves out of the grid.
            get { return SqlEngine.AnalysisOperations.Count > 0; }
        }

        /// <summary>
        /// Determines if the step is always shown.
        /// </summary>
        public bool IsShowed
        {
            get { return true; }
        }

        /// <summary>
        /// Initializes all the controls in the user control.
        /// </summary>
        public void Initialize()
        {
            // Column names must match the FieldName of each grid column set in the designer, or
            // those grid columns stay empty.
            DataTable dtOperations = new DataTable("operations");
            dtOperations.Columns.Add("operationId", typeof(int));
            dtOperations.Columns.Add("sourceType", typeof(string));
            dtOperations.Columns.Add("database", typeof(string));
            dtOperations.Columns.Add("file", typeof(string));
            dtOperations.Columns.Add("message", typeof(string));
            dtOperations.Columns.Add("currentValue", typeof(string));
            dtOperations.Columns.Add("newValue", typeof(string));
            dtOperations.Columns.Add("apply", typeof(bool));
            dtOperations.Columns.Add("tooltip", typeof(string));

            DataRow newRow;
            // Operations marked Skip get no row; since unchecking a row sets Skip, a later
            // Initialize call would leave those rows out.
            foreach (AnalysisOperation operation in SqlEngine.AnalysisOperations.Where(m => m.ApplyScript != ApplyScriptEnum.Skip))
            {
                newRow = dtOperations.NewRow();
                newRow["operationId"] = operation.OperationId;

                // Any other source type leaves this cell DBNull, so the row groups under an empty
                // caption.
                switch (operation.SourceType)
                {
                    case SourceTypeEnum.SQLServer:
                        newRow["sourceType"] = Properties.Resources.RES_GridCaption_SQLServer;
                        break;
                    case SourceTypeEnum.Database:
                        newRow["sourceType"] = Properties.Resources.RES_GridCaption_Database;
                        break;
                    case SourceTypeEnum.File:
                        newRow["sourceType"] = Properties.Resources.RES_GridCaption_File;
                        break;
                }

                newRow["database"] = operation.DatabaseName;
                newRow["file"] = operation.FileName;
                newRow["message"] = operation.Message;

                newRow["currentValue"] = operation.CurrentValue;
                newRow["newValue"] = operation.NewValue;
                // Always true here because Skip operations were filtered out above.
                newRow["apply"] = operation.ApplyScript != ApplyScriptEnum.Skip;
                newRow["tooltip"] = operation.Tooltip;

                dtOperations.Rows.Add(newRow);
            }

            // The view groups by source type and database, so all groups are expanded to show
            // every row at once.
            grdOperations.DataSource = dtOperations;
            ((GridView)grdOperations.FocusedView).ExpandAllGroups();
        }

        #region ToolTip

        private void defaultToolTipController1_DefaultController_GetActiveObjectInfo(object sender,
                                                                                     ToolTipControllerGetActiveObjectInfoEventArgs
                                                                                         e)
        {
            // Leaves tooltip info set by another handler alone and only handles the operations
            // grid.
            if (e.Info != null || e.SelectedControl != grdOperations)
                return;
            GridView view = grdOperations.FocusedView as GridView;

            GridHitInfo info = view.CalcHitInfo(e.ControlMousePosition);
            if (!info.InRowCell)
                return;

            string text = view.GetRowCellDisplayText(info.RowHandle, "tooltip");
            if (string.IsNullOrWhiteSpace(text))
                return;

            // The id pairs row handle and column, e.g. "3 - Message", so moving to another cell
            // counts as a new tooltip object even when the text is the same.
            string id = info.RowHandle + " - " + info.Column;
            e.Info = new ToolTipControlInfo(id, text);
        }
        #endregion

        #region Cells Click

        /// <summary>
        /// Mirrors a checkbox edit into the engine, since the grid is bound to a copy table rather
        /// than to the operations themselves.
        /// </summary>
        private void vwOperations_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            // Only edits made in a CheckEdit editor are handled; edits in other editors leave the
            // engine untouched.
            if (vwOperations.ActiveEditor.GetType() != typeof(CheckEdit))
                return;

            CheckEdit checkEdit = vwOperations.ActiveEditor as CheckEdit;
            // The operation id stored in the row is the only link back to the engine's operation.
            int operationId = int.Parse(vwOperations.GetRowCellValue(e.RowHandle, vwOperations.Columns["operationId"]).ToString());

            // CellValueChanging fires after the editor takes the new state but before it is posted
            // to the row, so Checked already holds the value the user just chose.
            bool apply = checkEdit.Checked;

            // If no operation has this id, the edit changes only the grid.
            AnalysisOperation operation = SqlEngine.AnalysisOperations.FirstOrDefault(m => m.OperationId == operationId);
            if (operation != null)
                operation.ApplyScript = apply ? ApplyScriptEnum.Apply : ApplyScriptEnum.Skip;
        }
        #endregion

        #region Context Menu

        private void vwOperations_ShowGridMenu(object sender, GridMenuEventArgs e)
        {
            // Only the row menu is replaced; column and group menus keep their default items.
            if (e.MenuType == GridMenuType.Row)
            {
                e.Menu.Items.Clear();
                e.Menu.Items.Add(new DXMenuItem(Properties.Resources.RES_GridMenu_SelectAll, vwOperations_SelectAll_Click));
                e.Menu.Items.Add(new DXMenuItem(Properties.Resources.RES_GridMenu_ClearSelection, vwOperations_ClearAll_Click));
                e.Menu.Items.Add(new DXMenuItem(Properties.Resources.RES_GridMenu_RevertSelection, vwOperations_InvertSelection_Click));
            }
        }

        private void vwOperations_InvertSelection_Click(object sender, EventArgs e)
        {
            // Handles 0 to DataRowCount - 1 are the data rows in view order, so every bound row is
            // visited, including rows inside collapsed groups.
            for (int i = 0; i < vwOperations.DataRowCount; i++)
            {
                object temp = vwOperations.GetRowCellValue(i, "apply");
                // A row with no apply value is left as it is and its operation is not updated.
                if (temp == null) continue;

                // The value is parsed from its text form, e.g. true gives "True", which parses to
                // true and is flipped to false.
                bool apply = !bool.Parse(temp.ToString());
                // Updates the bound table first, then the engine's operation with the same id
                // below.
                vwOperations.SetRowCellValue(i, "apply", apply);

                int operationId = int.Parse(vwOperations.GetRowCellValue(i, "operationId").ToString());

                AnalysisOperation operation = SqlEngine.AnalysisOperations.FirstOrDefault(m => m.OperationId == operationId);
                if (operation != null)
                    operation.ApplyScript = apply ? ApplyScriptEnum.Apply : ApplyScriptEnum.Skip;
            }
        }

        private void vwOperations_SelectAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < vwOperations.DataRowCount; i++)
            {
                // Every row is set to apply, then the operation with the same id is set to Apply.
                vwOperations.SetRowCellValue(i, "apply", true);

                int operationId = int.Parse(vwOperations.GetRowCellValue(i, "operationId").ToString());

                AnalysisOperation operation = SqlEngine.AnalysisOperations.FirstOrDefault(m => m.OperationId == operationId);
                if (operation != null)
                    operation.ApplyScript = ApplyScriptEnum.Apply;
            }
        }

        private void vwOperations_ClearAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < vwOperations.DataRowCount; i++)
            {
                // Every row is cleared, then the operation with the same id is set to Skip.
                vwOperations.SetRowCellValue(i, "apply", false);

                int operationId = int.Parse(vwOperations.GetRowCellValue(i, "operationId").ToString());

                AnalysisOperation operation = SqlEngine.AnalysisOperations.FirstOrDefault(m => m.OperationId == operationId);
                if (operation != null)
                    operation.ApplyScript = ApplyScriptEnum.Skip;
            }
        }
        #endregion
    }
}
