using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Drarotro.Platform.WebInstaller.Core
{
    /// <summary>
    /// Wraps an IWizardStep and forwards its lifecycle calls and events to the wizard host. StepUi
    /// must be assigned before any member that reads it is used, otherwise those members throw
    /// NullReferenceException.
    /// </summary>
    public class Step
    {
        #region Events

        public event EventHandler CanProceed;
        public event EventHandler BringWindowToFront;
        public event EventHandler ShowStep;
        public event EventHandler UpdateUI;

        #endregion

        #region Private Fields

        private IWizardStep stepUi;

        #endregion

        #region Properties
        /// <summary>
        /// <para>Gets or Sets the Identifier of the step.</para>
        /// </summary>
        public string StepId { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Sequence Identifier of the step.</para>
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Identifier of the next step.</para>
        /// </summary>
        public int NextStepId { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Control Type of the step.</para>
        /// </summary>
        public string ControlType { get; set; }

        /// <summary>
        /// <para>Gets or Sets UpdateMode.</para>
        /// </summary>
        public bool UpdateMode { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Deployment Center Manager.</para>
        /// </summary>
        public DeploymentCenterManager DCManager { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Deployment Center Client Manager.</para>
        /// </summary>
        public DeploymentCenterClientManager DccManager { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Log.</para>
        /// </summary>
        public Logger Log { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Steps Config file. With the sequence of all steps to execute.</para>
        /// </summary>
        public StepsConfig StepsConfig { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Modules Configuration.</para>
        /// </summary>
        public XElement ModulesConfig { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Dynamic Resources Configuration.</para>
        /// </summary>
        public DynamicResourcesConfig DynamicResourcesConfig { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Branding Configuration.</para>
        /// </summary>
        public BrandingConfig BrandingConfig { get; set; }

        /// <summary>
        /// <para>Gets or Sets the Product Operations.</para>
        /// </summary>
        public IProductOperations ProductOperations 
        { 
            // Reads and writes through to StepUi, so this is only usable after StepUi is set.
            get
            {
                return this.stepUi.ProductOperations;
            }
            set
            {
                this.stepUi.ProductOperations = value;
            }
        }

        /// <summary>
        /// <para>Gets or Sets the Steps Configurations.</para>
        /// </summary>
        public Dictionary<string, object> StepConfigurations 
        { 
            // Assigning StepUi replaces this with a new empty dictionary, so set configurations
            // after StepUi.
            get
            {
                return this.stepUi.StepConfigurations;
            }
            set
            {
                this.stepUi.StepConfigurations = value;
            }
        }

        /// <summary>
        /// <para>Gets or Sets the Controller Ui.</para>
        /// </summary>
        public IWizardStep StepUi 
        { 
            get
            {
                return stepUi;
            }
            set
            {
                if(value == null)
                {
                    throw new ArgumentNullException("value");
                }

                    stepUi = value;

                // These values are copied only at assignment time. Set DccManager, DCManager, Log,
                // the configs and UpdateMode on this Step before assigning StepUi, because later
                // changes here are not passed on to the UI.
                stepUi.DccManager = this.DccManager;
                    stepUi.DCManager = this.DCManager;
                    StepUi.Log = Log;
                stepUi.ModulesConfig = this.ModulesConfig;
                stepUi.StepsConfig = this.StepsConfig;
                stepUi.DynamicResourcesConfig = this.DynamicResourcesConfig;
                stepUi.BrandingConfig = this.BrandingConfig;
                    // Each handler re-raises the UI's event as this Step's event and keeps the
                    // original sender. The host can therefore subscribe to Step instead of to each
                    // UI.
                    stepUi.CanProceed += StepUiCanProceed;
                stepUi.UpdateMode = UpdateMode;
                    stepUi.ShowStep += StepUiShowStep;
                    StepUi.UpdateUI += StepUi_UpdateUI;
                    stepUi.BringWindowToFront += StepUiBringWindowToFront;
                    // A fresh dictionary per assignment means configurations never carry over from
                    // a previously assigned UI.
                    stepUi.StepConfigurations = new Dictionary<string, object>();
            }
        }

        void StepUi_UpdateUI(object sender, EventArgs e)
        {
            UpdateUI(sender, e);
        }

        /// <summary>
        /// Informs UI that it should bring the window to front
        /// </summary>
        /// <param name="sender">The calling object</param>
        /// <param name="e">The event arguments</param>
        void StepUiBringWindowToFront(object sender, EventArgs e)
        {
            BringWindowToFront(sender, e);
        }

        /// <summary>
        /// Informs UI that is should show the step
        /// </summary>
        /// <param name="sender">The calling object</param>
        /// <param name="e">The event arguments</param>
        public void StepUiShowStep(object sender, EventArgs e)
        {
            ShowStep(sender, e);
        }

        /// <summary>
        /// Indicates the user can proceed to the next step
        /// </summary>
        /// <param name="sender">The calling object</param>
        /// <param name="e">The event arguments</param>
        public void StepUiCanProceed(object sender, EventArgs e)
        {
            CanProceed(sender, e);
        }

        /// <summary>
        /// Comes from the UI's own flag. Step offers no way to change it.
        /// </summary>
        public bool Unattended 
        {
            get
            {
                return StepUi.Unattended;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// <para>Check if the step can be entered. To execute some checks before execute the step.</para>
        /// </summary>
        /// <returns>true if the step can be entered, false otherwise.</returns>
        public bool CanEnterStep()
        {
            return StepUi.CanEnterStep();
        }

        /// <summary>
        /// <para>Check if the step can be exited. To execute some checks before exit the step.</para>
        /// </summary>
        /// <param name="forward">true if forward direction, false if backward direction.</param>
        /// <returns>true if step can be exited, false otherwise.</returns>
        public bool CanExitStep(bool forward)
        {
            return StepUi.CanExitStep(forward);
        }

        /// <summary>
        /// <para>Start the operations of the step.</para>
        /// </summary>
        public void EnterStep()
        {
            StepUi.EnterStep();
        }

        /// <summary>
        /// <para>Finish the operations of the step.</para>
        /// </summary>
        public void ExitStep()
        {
            StepUi.ExitStep();
        }

        /// <summary>
        /// <para>Check if the step is needed.</para>
        /// </summary>
        /// <returns>true if the step is needed, false otherwise.</returns>
        public bool IsStepNeeded()
        {
            return StepUi.IsStepNeeded();
        }

        public bool CanRecedStep()
        {
            return StepUi.CanRecedStep();
        }

        /// <summary>
        /// Method to show next button on a per-step basis
        /// </summary>
        /// <param name="btnVisible">Current button visible</param>
        /// <returns>New button visible</returns>
        public virtual bool ShowNextButton(bool btnVisible)
        {
            // Receives the host's current visibility and returns the value for this step. A step
            // can return btnVisible unchanged to keep the host's choice.
            return StepUi.ShowNextButton(btnVisible);
        }

        /// <summary>
        /// Method to show previous button on a per-step basis
        /// </summary>
        /// <param name="btnVisible">Current button visible</param>
        /// <returns>New button visible</returns>
        public virtual bool ShowPreviousButton(bool btnVisible)
        {
            return stepUi.ShowPreviousButton(btnVisible);
        }

        /// <summary>
        /// Same pattern as the button visibility methods: the host's current text goes in and this
        /// step's text comes back.
        /// </summary>
        public virtual string NextButtonText(string txtNextButton)
        {
            return stepUi.NextButtonText(txtNextButton);
        }

        public virtual string PreviousButtonText(string txtPreviousButton)
        {
            return stepUi.PreviousButtonText(txtPreviousButton);
        }
        #endregion
    }
}
