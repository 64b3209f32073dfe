/*
 * Exercises the wizard's report step over a real analysis. Each test starts a TdsServer, runs the
 * analysis step's Execute to fill SqlEngine.AnalysisOperations, and hosts a
 * SQLServerAnalysisReportStep in a shown form whose Initialize binds the grid to those operations.
 * Ticks and the row menu write back to each operation's ApplyScript, and the execution step then
 * acts on those flags.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Drarotro.SqlRepair.Engine;
using Drarotro.SqlRepair.Wizard;
using Drarotro.Tests.SqlRepair;
using SqlServerStandIn;
using Xunit;
using Res = Drarotro.SqlRepair.Wizard.Properties.Resources;

namespace Drarotro.Tests.SqlRepairWizard
{
    /// <summary>
    /// The report step (4) after a real analysis against the SQL Server stand-in. Steps 3 and 5
    /// take their connection string from the chosen ERP instance, and no instance can exist here
    /// (its lookup runs through Drarotro.Cloud.Security's hidden strings); their jobs are run with a connection string
    /// of the form an instance carries, through the steps' own Execute.
    /// </summary>
    [Collection("SqlEngine")]
    public class ReportStepTests : IDisposable
    {
        class AnalysisStep : SqlServerAnalysisStep
        {
            public void Run(string connectionString) => Execute(connectionString);
        }

        class ExecutionStep : SQLServerAnalysisExecutionStep
        {
            public void Run(string connectionString) => Execute(connectionString);
        }

        readonly TdsServer _server = SqlEngineJobsTests.StartStandIn();
        readonly Form _form = new Form { Size = new Size(800, 600) };
        readonly SQLServerAnalysisReportStep _step = new SQLServerAnalysisReportStep { Dock = DockStyle.Fill };
        readonly string _cs;
        readonly GridControl _grid;
        readonly GridView _view;

        public ReportStepTests()
        {
            _cs = new SqlConnectionStringBuilder { DataSource = "127.0.0.1," + _server.Port, InitialCatalog = "master", UserID = "sa", Password = "Stand-in#1", ConnectTimeout = 5, Enlist = false }.ConnectionString;
            new AnalysisStep().Run(_cs);
            _form.Controls.Add(_step);
            _form.Show();
            _step.Initialize();
            _grid = (GridControl)_step.Controls.Find("grdOperations", true).Single();
            _view = (GridView)_grid.MainView;
        }

        public void Dispose()
        {
            _form.Dispose();
            _server.Stop();
        }

        /// <summary>
        /// The apply column is the only checkbox column. Its index addresses cells in the
        /// underlying DataGridView rows, which also include the group rows.
        /// </summary>
        int ApplyColumn => _grid.Grid.Columns.OfType<DataGridViewCheckBoxColumn>().Single().Index;

        /// <summary>The grid row of the first operation shown (group rows hold no values).</summary>
        int FirstDataRow => Enumerable.Range(0, _grid.Grid.Rows.Count).First(i => _grid.Grid.Rows[i].Cells[ApplyColumn].Value is bool);

        /// <summary>
        /// Maps a view row handle to its engine operation through the operationId cell, so each
        /// shown row is checked against the shared operation object itself.
        /// </summary>
        AnalysisOperation Shown(int handle) => SqlEngine.AnalysisOperations.Single(o => o.OperationId == (int)_view.GetRowCellValue(handle, "operationId"));

        /// <summary>Per shown row: its tick (x or -), then its operation's ApplyScript (x Apply, - Skip, ? Ask).</summary>
        string State()
        {
            var handles = Enumerable.Range(0, _view.DataRowCount);
            // For example, four ticked rows whose operations are Apply, Skip, Ask and Apply give
            // "xxxx x-?x".
            return string.Concat(handles.Select(h => (bool)_view.GetRowCellValue(h, "apply") ? "x" : "-")) + " " +
                   string.Concat(handles.Select(h => Shown(h).ApplyScript == ApplyScriptEnum.Apply ? "x" : Shown(h).ApplyScript == ApplyScriptEnum.Skip ? "-" : "?"));
        }

        [Fact]
        public void Initialize_FillsTheGridWithTheAnalysis_GroupedBySourceAndDatabase()
        {
            var shown = Enumerable.Range(0, _view.DataRowCount).Select(h => _view.GetRowCellValue(h, "sourceType") + "/" + _view.GetRowCellValue(h, "database") + "/" + _view.GetRowCellValue(h, "file"));

            string db = Res.RES_GridCaption_Database + "/ERP/", file = Res.RES_GridCaption_File + "/ERP/", server = Res.RES_GridCaption_SQLServer + "//";
            Assert.Equal(new[] { db, db, db, db, db, file + "ERP", file + "ERP", file + "ERP_log", server, server, server, server }, shown);
            Assert.Equal(SqlEngine.AnalysisOperations.Count, _view.DataRowCount);
            // A group row per source, and one per database within it, all expanded.
            Assert.Equal(_view.DataRowCount + 6, _grid.Grid.Rows.Count);
            Assert.All(_grid.Grid.Rows.Cast<DataGridViewRow>(), r => Assert.True(r.Visible));
            // Every row starts ticked, but several operations stay Ask (shown as ?), so a tick
            // alone does not turn Ask into Apply.
            Assert.Equal("xxxxxxxxxxxx ???xxxxx?x?x", State());
        }

        [Fact]
        public void TickingARow_SetsItsApplyScript_AndStep5SkipsAnUntickedOne()
        {
            AnalysisOperation first = Shown(0);

            // The first click clears the tick and sets Skip, the second sets Apply, and the third
            // leaves the operation unticked and Skip for the run below.
            _view.ClickCell(FirstDataRow, ApplyColumn);
            Assert.Equal(ApplyScriptEnum.Skip, first.ApplyScript);
            Assert.False((bool)_grid.Grid.Rows[FirstDataRow].Cells[ApplyColumn].Value);
            _view.ClickCell(FirstDataRow, ApplyColumn);
            Assert.Equal(ApplyScriptEnum.Apply, first.ApplyScript);
            _view.ClickCell(FirstDataRow, ApplyColumn);

            new ExecutionStep().Run(_cs);

            // The skipped operation keeps a null ScriptError, while every executed one gets an
            // empty string.
            Assert.Null(first.ScriptError);
            Assert.All(SqlEngine.AnalysisOperations.Where(o => o != first), o => Assert.Equal("", o.ScriptError));
            new AnalysisStep().Run(_cs);
            // A new analysis now proposes only the skipped change, matched by its Message.
            Assert.Equal(first.Message, Assert.Single(SqlEngine.AnalysisOperations).Message);
        }

        [Fact]
        public void TheRowMenu_SelectsAllClearsAndInverts_TheApplyScripts()
        {
            Rectangle cell = _grid.Grid.GetCellDisplayRectangle(ApplyColumn, FirstDataRow, false);
            var menu = _view.RaiseShowGridMenu(new Point(cell.X + 2, cell.Y + 2));
            Assert.Equal(new[] { Res.RES_GridMenu_SelectAll, Res.RES_GridMenu_ClearSelection, Res.RES_GridMenu_RevertSelection }, menu.Items.Select(i => i.Caption));

            // Items are addressed by position, as fixed by the caption check above: 0 selects all,
            // 1 clears and 2 inverts.
            menu.Items[1].PerformClick();
            Assert.Equal("------------ ------------", State());

            _view.ClickCell(FirstDataRow, ApplyColumn);
            // Inverting turns off the single ticked first row and turns on the other eleven, and
            // each ApplyScript follows its tick, including the rows that were Ask.
            menu.Items[2].PerformClick();
            Assert.Equal("-xxxxxxxxxxx -xxxxxxxxxxx", State());

            menu.Items[0].PerformClick();
            Assert.Equal("xxxxxxxxxxxx xxxxxxxxxxxx", State());
        }
    }
}
