/*
 * Each visit starts two background threads. The job thread runs the subclass's Execute and, only
 * if it returns, marks the step complete and posts ExecutionCompleted back to the UI thread. The
 * animation thread keeps posting dash lines for as long as the job thread is alive. Because Ready
 * reads the completed flag, the wizard cannot go past the step until a job has succeeded.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Drarotro.SqlRepair.Engine;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// Steps 3 and 5: run an engine job for the chosen instance on Wizard.ExecutingThread while
    /// Wizard.DashAnimationThread moves a line of dashes, then raise ExecutionCompleted on the UI
    /// thread. A failed job shows its error and the wizard stays on the step.
    /// </summary>
    public abstract class EngineJobStep : UserControl, IStep
    {
        private readonly Label lblStatus = new Label { Location = new Point(24, 70), Size = new Size(552, 200) };
        private readonly Label lblProgress = new Label { Location = new Point(24, 280), Size = new Size(552, 20) };
        /// <summary>
        /// Written on the job thread and read by Ready on the UI thread; Initialize resets it, so
        /// coming back to the step needs a new successful run.
        /// </summary>
        private bool completed;

        public event EventHandler ExecutionCompleted;

        protected EngineJobStep(string title, string description)
        {
            Size = new Size(600, 364);
            Controls.Add(lblStatus);
            Controls.Add(lblProgress);
            Controls.Add(StepHeader.Create(title, description));
        }

        public bool Ready { get { return completed; } }

        public string NotReadyMessage { get { return string.Empty; } }

        public bool IsShowed { get { return true; } }

        protected abstract void Execute(string connectionString);

        protected abstract string ErrorText(string error);

        public void Initialize()
        {
            completed = false;
            // Indexes the list that step 2 loaded, by the index step 2 stored; step 2 is only
            // Ready with an index of 0 or more.
            PlatformInfo instance = PlatformEngine.ErpInstances[Wizard.SelectedInstance];
            lblStatus.Text = instance.ToString();
            // Both threads are background threads, so a job still running does not keep the
            // process alive once the wizard's window closes.
            var worker = new Thread(() =>
            {
                try
                {
                    Execute(instance.ConnectionString);
                    // Set before the event is posted, so Ready is already true when the
                    // ExecutionCompleted handlers run.
                    completed = true;
                    BeginInvoke(new Action(() => ExecutionCompleted?.Invoke(this, EventArgs.Empty)));
                }
                catch (Exception ex)
                {
                    // Only one level of inner exception is kept. For example, a message "A" with
                    // an inner message "B" gives "A", a new line, then "B".
                    string error = ex.InnerException == null ? ex.Message : ex.Message + Environment.NewLine + ex.InnerException.Message;
                    // The failure path neither sets completed nor raises the event, so the error
                    // stays on screen and Ready stays false.
                    BeginInvoke(new Action(() => lblStatus.Text = ErrorText(error)));
                }
            }) { IsBackground = true };
            Wizard.ExecutingThread = worker;
            Wizard.DashAnimationThread = new Thread(() =>
            {
                for (int i = 0; worker.IsAlive; i++)
                {
                    // The remainder keeps the line between 0 and 59 dashes. For example, i = 61
                    // draws 1 dash, so the line wraps back to empty every 60 ticks (12 seconds).
                    BeginInvoke(new Action(() => lblProgress.Text = new string('-', i % 60)));
                    Thread.Sleep(200);
                }
            }) { IsBackground = true };
            // The job thread is started first so that IsAlive is already true when the animation
            // loop first checks it; otherwise the loop could end at once.
            worker.Start();
            Wizard.DashAnimationThread.Start();
        }
    }

    /// <summary>
    /// Step 3: reads the chosen instance's SQL Server and builds the list of proposed changes.
    /// </summary>
    public class SqlServerAnalysisStep : EngineJobStep
    {
        public SqlServerAnalysisStep()
            : base("SQL Server analysis", "The settings of the SQL Server, its databases and their files are being read.")
        {
        }

        protected override void Execute(string connectionString)
        {
            SqlEngine.InitContext(connectionString);
            SqlEngine.StartAnalysis();
        }

        protected override string ErrorText(string error)
        {
            return string.Format(Properties.Resources.RES_UnableToCheckSQL, error);
        }
    }

    /// <summary>
    /// Step 5: applies the changes left ticked in the report.
    /// </summary>
    public class SQLServerAnalysisExecutionStep : EngineJobStep
    {
        public SQLServerAnalysisExecutionStep()
            : base("Applying the changes", "The selected changes are being applied to the SQL Server.")
        {
        }

        protected override void Execute(string connectionString)
        {
            SqlEngine.ExecuteAnalysisScripts(connectionString);
        }

        protected override string ErrorText(string error)
        {
            return Properties.Resources.RES_OperationError + Environment.NewLine + error;
        }
    }
}
