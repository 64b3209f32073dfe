/*
 * Rebuilds the header text and the list from SqlEngine.AnalysisOperations on every visit, so the
 * report always shows the latest step 5 run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Drarotro.SqlRepair.Engine;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// Step 6: lists the operations step 5 ran (those with a ScriptError, empty when the script
    /// succeeded), each error on one line. With none run there is nothing to report, and
    /// ExecutionCompleted moves on.
    /// </summary>
    public class SQLServerAnalysisExectionReportStep : UserControl, IStep
    {
        private readonly Panel header = StepHeader.Create("Execution report", string.Empty);
        private readonly ListView lvOperations = new ListView { Location = new Point(12, 62), Size = new Size(576, 290), View = View.Details, FullRowSelect = true };

        public event EventHandler ExecutionCompleted;

        public SQLServerAnalysisExectionReportStep()
        {
            Size = new Size(600, 364);
            lvOperations.Columns.Add("Change", 200);
            lvOperations.Columns.Add("Database", 90);
            lvOperations.Columns.Add("File", 90);
            lvOperations.Columns.Add("Result", 190);
            Controls.Add(lvOperations);
            Controls.Add(header);
        }

        public bool Ready { get { return true; } }

        public string NotReadyMessage { get { return string.Empty; } }

        public bool IsShowed { get { return true; } }

        public void Initialize()
        {
            // A null ScriptError marks an operation that was not run; an empty string marks one
            // that succeeded.
            var executed = SqlEngine.AnalysisOperations.Where(m => m.ScriptError != null).ToList();
            // One failure is enough: if 3 operations ran and 1 has an error, the header says the
            // run had errors.
            header.Controls[1].Text = executed.Any(m => m.ScriptError.Length > 0) ? Properties.Resources.RES_ExecutionWithErrors : Properties.Resources.RES_ExecutionSucess;
            lvOperations.Items.Clear();
            foreach (AnalysisOperation operation in executed)
                lvOperations.Items.Add(new ListViewItem(new[] { operation.Message, operation.DatabaseName, operation.FileName, operation.ScriptError.Length > 0 ? operation.ScriptError.Replace('\n', ' ').Replace('\r', ' ') : "OK" }));

            // Raised at the end of Initialize, after the list has been cleared, so nothing from an
            // earlier visit stays in the list.
            if (executed.Count == 0)
                ExecutionCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
