/*
 * Drives a seven-step wizard inside one form. Previous, Next, Enter and each step's
 * ExecutionCompleted event all navigate through GoToStep. GoToStep gates forward moves on the
 * current step's IStep.Ready and rewrites the target through CheckForwardStep or
 * CheckBackwardStep. It then fetches or lazily creates the step's UserControl from a cache, swaps
 * it into the content panel and sets the button states. Last, it records the step and calls
 * Initialize on it. Static properties hold the selected instance and the worker and animation
 * threads, which the Cancel handler aborts. A resolve handler loads referenced assemblies from a
 * shared common-files folder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// Steps
    /// </summary>
    public enum Step
    {
        /// <summary>
        /// Step 0 - None
        /// </summary>
        None,
        /// <summary>
        /// Step 1 - SQL Server Configuration Welcome
        /// </summary>
        Step01_SqlRepairWelcome,
        /// <summary>
        /// Step 2 - SQL Server Instance Selection
        /// </summary>
        Step02_InstanceSelect,
        /// <summary>
        /// Step 3 - SQL Server Analysis Step
        /// </summary>
        Step03_SQLServerAnalysis,
        /// <summary>
        /// Step 4 - SQL Server Analysis Report Step
        /// </summary>
        Step04_SQLServerAnalysisReport,
        /// <summary>
        /// Step 5 - SQL Server Analysis Execution Step
        /// </summary>
        Step05_SQLServerAnalysisExecution,
        /// <summary>
        /// Step 6 - SQL Server Analysis Exection Report Step
        /// </summary>
        Step06_SQLServerAnalysisExectionReport,
        /// <summary>
        /// Step 7 - SQL Server Configuration Finish
        /// </summary>
        Step07_SQLServerConfigFinish
    }

    /// <summary>
    /// Wizard
    /// </summary>
    public partial class Wizard : Form
    {

        #region Class Variables

        private const Step firstStep = Step.Step01_SqlRepairWelcome;

        /// <summary>
        /// Starts at Step.None (0) until the constructor shows the first step. The +1/-1 navigation
        /// and the forward/backward comparisons in GoToStep depend on the declaration order of the
        /// Step enum.
        /// </summary>
        private Step _currentStep;
        /// <summary>
        /// Caches one control per step, keyed by the enum name, so a revisited step reuses the same
        /// instance together with its state and event subscriptions.
        /// </summary>
        private Dictionary<String, UserControl> _stepControls;

        /// <summary>
        /// Null until the first step is shown; ReadyForNextStep treats null as ready, which lets
        /// the initial move from None to the welcome step through.
        /// </summary>
        private IStep _currentStepControl;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Wizard()
        {
            InitInitializationWizard();
        }

        /// <summary>
        /// Init
        /// </summary>
        private void InitInitializationWizard()
        {
            // Any exception thrown during component or wizard setup ends the process with exit
            // code -1 instead of propagating out of the constructor.
            try
            {
                InitializeComponent();
                InitializeWizard();

                // Set to -1 on every construction, replacing any earlier value because the
                // property is static.
                SelectedInstance = -1;

                AppDomain _currentDomain = AppDomain.CurrentDomain;

                // The handler is attached only after InitializeComponent and InitializeWizard have
                // run, so assemblies loaded during those calls are not resolved through it.
                _currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
            }
            catch
            {
                Environment.Exit(-1);
            }
        }

        System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Assembly _MyAssembly, _ExecutingAssembly;
            string _assemblypath = "";

            _ExecutingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName[] _ReferencedAssemblies = _ExecutingAssembly.GetReferencedAssemblies();

            foreach (AssemblyName _assembly in _ReferencedAssemblies)
            {
                if (_assembly.FullName.Substring(0, _assembly.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(",")))
                {
                    // The path is built from the requested simple name, so "Foo, Version=..." maps
                    // to "<Common Files x86>\DRAROTRO\SG900\Foo.dll".
                    _assemblypath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) + "\\DRAROTRO\\SG900\\" + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                    break;
                }
            }

            // No referenced name matched, so returning null declines the request and leaves the
            // runtime's normal load failure in place.
            if (_assemblypath.Length == 0)
                return null;

              _MyAssembly = Assembly.LoadFrom(_assemblypath);

            return _MyAssembly;
        }
        #endregion

        #region Class Properties

        internal static Boolean Cancelled { get; set; }

        /// <summary>
        /// Read by the Cancel handler; while this thread is alive, a confirmed cancel aborts it
        /// together with DashAnimationThread.
        /// </summary>
        internal static System.Threading.Thread ExecutingThread { get; set; }

        internal static System.Threading.Thread DashAnimationThread { get; set; }

        /// <summary>
        /// Selected Instance
        /// </summary>
        internal static Int32 SelectedInstance { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initialise Wizard
        /// </summary>
        private void InitializeWizard()
        {
            Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_ApplicationName;
            _stepControls = new Dictionary<string, UserControl>();

            // _currentStep is still None here, so this counts as a forward move. CheckForwardStep
            // has no case for None and keeps Step01, and the null current control passes the ready
            // check.
            GoToStep(Step.Step01_SqlRepairWelcome);
            btnNext.Focus();
        }

        private void BtnPrevious_Click(object sender, EventArgs e)
        {
            // Only the direction matters, because CheckBackwardStep picks the real target; from
            // Step05, for example, Previous lands on Step02 rather than Step04.
            GoToStep(_currentStep - 1);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Asks for the current step plus one; GoToStep first checks Ready, then
            // CheckForwardStep fixes the actual target.
            this.GoToStep(_currentStep + 1);
        }

        /// <summary>
        /// Runs for the Cancel button and, since that button is the form's CancelButton, for
        /// Escape. On the finish step no question is asked and confirm stays true.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Boolean confirm = true;


            try
            {
                if (_currentStep != Step.Step07_SQLServerConfigFinish)
                {
                    DialogResult _result = MessageBox.Show(Drarotro.SqlRepair.Wizard.Properties.Resources.RES_CancelQuestion,
                                                            Drarotro.SqlRepair.Wizard.Properties.Resources.RES_ApplicationName,
                                                            MessageBoxButtons.YesNo,
                                                            MessageBoxIcon.Question,
                                                            MessageBoxDefaultButton.Button1);

                    // Any answer other than No counts as confirmation.
                    confirm = (_result != DialogResult.No);
                }

                if (ExecutingThread != null)
                {
                    // A live worker is aborted only if the user answered "Yes", and the wizard then
                    // returns to instance selection instead of closing. DashAnimationThread is
                    // assumed to be set whenever ExecutingThread is alive.
                    if (ExecutingThread.IsAlive == true && confirm == true)
                    {
                        ExecutingThread.Abort();
                        DashAnimationThread.Abort();
                        GoToStep(Step.Step02_InstanceSelect);
                    }
                    else if (confirm == true)
                    {
                        // A worker thread exists but has already finished, so the wizard closes
                        // exactly as when there is no worker.
                        this.CloseWizard();
                    }
                }
                else if (confirm == true)
                {
                    this.CloseWizard();
                }
            }
            catch (Exception ex)
            {
                // Errors from the prompt, the aborts or the navigation are reported in a box and
                // the wizard stays open.
                MessageBox.Show(ex.Message,
                   Drarotro.SqlRepair.Wizard.Properties.Resources.RES_ApplicationName,
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error,
                   MessageBoxDefaultButton.Button1);

            }
        }

        private void LnkManual_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenManual();
        }

        /// <summary>
        /// KeyPreview is on, so the form receives these keys before the focused step control does.
        /// </summary>
        private void InitializationWizard_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F1:
                    OpenManual();
                    e.Handled = true;
                    break;
                case Keys.Enter:
                    // Enter takes the same path as Next, so ReadyForNextStep still gates it, but
                    // the enabled state of the Next button is not consulted.
                    GoToStep(_currentStep + 1);
                    break;
            }
        }

        /// <summary>
        /// Close Wizard
        /// </summary>
        private void CloseWizard()
        {
            // Disposing the form passed to Application.Run destroys its handle, which ends the
            // message loop so Main returns.
            Dispose();
        }

        /// <summary>
        /// Defines the component to display in each step
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private UserControl CreateStepControl(Step step)
        {
            // Called once per step by GetStepControl; None or any value outside the seven steps
            // yields null.
            switch (step)
            {
                case Step.Step01_SqlRepairWelcome: // Step 01 – SQL Server Configuration Welcome
                    return new SqlRepairWelcomeStep();
                case Step.Step02_InstanceSelect: // Step 02 – SQL Server Instance Selection
                    return new InstanceSelectStep();
                case Step.Step03_SQLServerAnalysis: // Step 03 – SQL Server Analysis Step
                    {                   
                        var _sqlServerAnalysisStep = new SqlServerAnalysisStep();
                        // Steps 3, 5 and 6 raise ExecutionCompleted to advance on their own; the
                        // subscription is made once because the control is cached.
                        _sqlServerAnalysisStep.ExecutionCompleted += new EventHandler(Step03_ExecutionCompleted);
                        return _sqlServerAnalysisStep;
                    }

                case Step.Step04_SQLServerAnalysisReport: // Step 04 – SQL Server Analysis Report Step
                    return new SQLServerAnalysisReportStep();

                case Step.Step05_SQLServerAnalysisExecution: // Step 05 – SQL Server Analysis Execution Step
                    {
                        var _sqlServerAnalysisExecutionStep = new SQLServerAnalysisExecutionStep();
                        _sqlServerAnalysisExecutionStep.ExecutionCompleted += new EventHandler(Step05_ExecutionCompleted);
                        return _sqlServerAnalysisExecutionStep;
                    }

                case Step.Step06_SQLServerAnalysisExectionReport: // Step 06 – SQL Server Analysis Exection Report Step
                     {
                        var _sqlServerAnalysisExectionReportStep = new SQLServerAnalysisExectionReportStep();
                        // Step 6 completion leads to the finish step through
                        // Step06_ExecutionCompleted.
                        _sqlServerAnalysisExectionReportStep.ExecutionCompleted += new EventHandler(Step06_ExecutionCompleted);
                        return _sqlServerAnalysisExectionReportStep;
                     }

                case Step.Step07_SQLServerConfigFinish: // Step 07 - SQL Server Configuration Finish
                    return new SQLServerConfigFinishStep();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Advances through GoToStep, so the report step's Ready must be true or the move is
        /// blocked, showing its NotReadyMessage if there is one.
        /// </summary>
        private void Step06_ExecutionCompleted(object sender, EventArgs e)
        {
            GoToStep(Step.Step07_SQLServerConfigFinish);
        }

        /// <summary>
        /// Handle Step backwarding
        /// </summary>
        private Step CheckBackwardStep(Step gotoStep)
        {

            // When leaving any of steps 2 to 6 the requested step is ignored; from Step01 or
            // Step07 it passes through unchanged.
            Step _step = gotoStep;

            switch (_currentStep)
            {
                case Step.Step03_SQLServerAnalysis:
                case Step.Step04_SQLServerAnalysisReport:
                case Step.Step05_SQLServerAnalysisExecution:
                case Step.Step06_SQLServerAnalysisExectionReport:
                    _step = Step.Step02_InstanceSelect;
                    break;

                case Step.Step02_InstanceSelect:
                    _step = Step.Step01_SqlRepairWelcome;
                    break;

            }

            return _step;
        }

        /// <summary>
        /// Handle Step forwarding
        /// </summary>
        private Step CheckForwardStep(Step gotoStep)
        {

            // From Step01 through Step06 the result is always one past the current step, whatever
            // was requested. From None (the first display) or Step07, the requested step is kept.
            Step _step = gotoStep;

            switch (_currentStep)
            {
                case Step.Step01_SqlRepairWelcome:
                    _step = Step.Step02_InstanceSelect;
                    break;

                case Step.Step02_InstanceSelect:
                    _step = Step.Step03_SQLServerAnalysis;
                    break;

                case Step.Step03_SQLServerAnalysis:
                    _step = Step.Step04_SQLServerAnalysisReport;
                    break;

                case Step.Step04_SQLServerAnalysisReport:
                    _step = Step.Step05_SQLServerAnalysisExecution;
                    break;

                case Step.Step05_SQLServerAnalysisExecution:
                    _step = Step.Step06_SQLServerAnalysisExectionReport;
                    break;

                case Step.Step06_SQLServerAnalysisExectionReport:
                    _step = Step.Step07_SQLServerConfigFinish;
                    break;
            }


            return _step;
        }

        /// <summary>
        /// Set Colour
        /// </summary>
        private void SetColour(UserControl stepControl, Boolean isDefault)
        {

            // The default look puts the control flush with the panel top, 6 pixels taller (e.g.
            // 300 becomes 306), on the system control colour. Otherwise the control sits 3 pixels
            // down and the panel takes the control's colour, so the strip above it matches.
            if (isDefault == true)
            {
                stepControl.Top = 0;
                stepControl.Height = stepControl.Height + 6;
                pnlContent.BackColor = System.Drawing.SystemColors.Control;
            }
            else
            {
                stepControl.Top = 3;
                pnlContent.BackColor = stepControl.BackColor;
            }
        }

        /// <summary>
        /// Goto Step
        /// </summary>
        /// <param name="step"></param>
        internal void GoToStep(Step step)
        {
            try
            {
                // None stands for no step, so nothing changes.
                if (step == Step.None)
                {
                    return;
                }

                // The comparison follows enum order; an equal step means the wizard is already
                // there, so nothing is redrawn.
                if (step > _currentStep)
                {
                    // Only forward moves are gated; moving back never consults Ready.
                    if (this.ReadyForNextStep() == false)
                        return;

                    // The target is computed from _currentStep, which still holds the previous
                    // step at this point.
                    step = CheckForwardStep(step);
                }
                else if (step < _currentStep)
                {
                    step = CheckBackwardStep(step);
                }
                else
                {
                    return;
                }

                // A step's first visit creates and caches its control; later visits reuse that
                // control.
                UserControl stepControl = GetStepControl(step);

                pnlContent.Controls.Clear();
                pnlContent.Controls.Add(stepControl);
                // Applied to every step first; in the switch below, steps 2, 5 and 6 then switch
                // to the default look, overriding Top and the panel colour.
                SetColour(stepControl, false);

               

                // The buttons are reset to enabled with the plain Next text before the switch, so
                // each case states only what differs for its step.
                btnPrevious.Enabled = true;
                btnNext.Enabled = true;
                btnNext.Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_NextNext;

                switch (step)
                {
                    case Step.Step01_SqlRepairWelcome:
                        btnPrevious.Enabled = false;
                        break;
                    case Step.Step02_InstanceSelect:
                        SetColour(stepControl, true);
                        btnNext.Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_NextAnalyse;
                        break;
                    // With both buttons disabled, the analysis step is left only through its
                    // ExecutionCompleted event or through Cancel.
                    case Step.Step03_SQLServerAnalysis:
                        btnPrevious.Enabled = false;
                        btnNext.Enabled = false;
                        break;
                    case Step.Step04_SQLServerAnalysisReport:
                        btnNext.Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_NextExecute;
                        break;
                    case Step.Step05_SQLServerAnalysisExecution:
                        SetColour(stepControl, true);
                        btnPrevious.Enabled = false;
                        btnNext.Enabled = false;
                        btnNext.Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_NextNext;
                        break;
                    case Step.Step06_SQLServerAnalysisExectionReport:
                        SetColour(stepControl, true);
                        break;
                    // On the finish step only Cancel, relabelled as exit, stays active, and it
                    // then closes without asking.
                    case Step.Step07_SQLServerConfigFinish:
                        btnNext.Enabled = false;
                        btnPrevious.Enabled = false;
                        btnCancel.Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_CancelExit;
                        break;
                    default:
                        btnPrevious.Enabled = true;
                        btnNext.Enabled = true;
                        btnNext.Text = Drarotro.SqlRepair.Wizard.Properties.Resources.RES_NextNext;
                        break;

                }

                

                // The step is recorded only after its control is in place, so the Check*Step calls
                // above saw the previous step. Initialize runs on every visit, not only the first.
                _currentStep = step;
                // The cast requires every step control to implement IStep.
                _currentStepControl = (IStep)stepControl;
                _currentStepControl.Initialize();
                
            }
            catch (Exception ex)
            {
                // Errors are shown under the operation-error title instead of propagating to the
                // event handlers or the constructor.
                MessageBox.Show(ex.Message, Drarotro.SqlRepair.Wizard.Properties.Resources.RES_OperationError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Retrieves the step control and creates it if needed
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private UserControl GetStepControl(Step step)
        {
            // The key is the enum name; for example, Step.Step04_SQLServerAnalysisReport gives
            // "Step04_SQLServerAnalysisReport".
            string key = step.ToString();

            if (!_stepControls.ContainsKey(key))
            {
                var stepControl = CreateStepControl(step);
                _stepControls.Add(key, stepControl);
            }

            return _stepControls[key];
        }

        private void Step03_ExecutionCompleted(object sender, EventArgs e)
        {
            // Finished analysis moves on to its report through the normal forward path, so Ready
            // still applies.
            GoToStep(Step.Step04_SQLServerAnalysisReport);
        }

        private void Step05_ExecutionCompleted(object sender, EventArgs e)
        {
            // Finished execution moves on to its report through the same gated forward path.
            GoToStep(Step.Step06_SQLServerAnalysisExectionReport);
        }

        /// <summary>
        /// Checks is current step is ready for next step
        /// </summary>
        /// <returns></returns>
        private bool ReadyForNextStep()
        {
            // If no step has been shown yet, the wizard counts as ready.
            if (_currentStepControl != null)
            {
                if (_currentStepControl.Ready == false)
                {
                    
                    // A not-ready step with an empty message blocks the move silently.
                    if (!string.IsNullOrEmpty(_currentStepControl.NotReadyMessage))
                    {
                        MessageBox.Show(_currentStepControl.NotReadyMessage, Drarotro.SqlRepair.Wizard.Properties.Resources.RES_ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Open Manual
        /// </summary>
        private static void OpenManual()
        {
        
        }

        #endregion
    }
}
