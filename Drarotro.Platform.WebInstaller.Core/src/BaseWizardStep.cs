using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Drarotro.Platform.WebInstaller.Core
{
	#region BaseWizardStep Class
	/// <summary>
	/// This class defines the default implementation of the interface <see cref="IWizardStep"/>.
	/// This class should only be inherited if no other more restrictive class should be inherited.
	/// </summary>
	[System.ComponentModel.TypeDescriptionProvider(typeof(AbstractControlDescriptionProvider<BaseWizardStep, UserControl>))]
	public abstract class BaseWizardStep : FadeControl, IWizardStep
	{
		#region Events
		/// <summary>
		/// Raised when this discloser needs to be can recive all data from datasource.
		/// </summary>
		private EventHandler updateUIEventHandler;

		/// <summary>
		/// Notifies listeners that this discloser needs to be can recive all data from datasource.
		/// </summary>
		public event EventHandler UpdateUI
		{
			// Explicit accessors over a private field let the Raise methods invoke the field
			// directly. Combining with a null handler leaves the list unchanged, and a handler
			// added twice runs twice per raise.
			add { updateUIEventHandler = (EventHandler)Delegate.Combine(updateUIEventHandler, value); }
			// Remove drops only the last matching occurrence. Removing a handler that was never
			// added does nothing.
			remove { updateUIEventHandler = (EventHandler)Delegate.Remove(updateUIEventHandler, value); }
		}

		/// <summary>
		/// Raised when this discloser can proceed to the next discloser
		/// </summary>
		private EventHandler canProceedEventHandler;

		/// <summary>
		/// Notifies listeners that this discloser can proceed to the next discloser
		/// </summary>
		public event EventHandler CanProceed
		{
			// Subscribers follow the same combine and remove rules as UpdateUI.
			add { canProceedEventHandler = (EventHandler)Delegate.Combine(canProceedEventHandler, value); }
			remove { canProceedEventHandler = (EventHandler)Delegate.Remove(canProceedEventHandler, value); }
		}

		/// <summary>
		/// Raised when this step need be show to the user
		/// </summary>
		private EventHandler showStepEventHandler;

		/// <summary>
		/// Notifies listeners that this step need be show to the user
		/// </summary>
		public event EventHandler ShowStep
		{
			add { showStepEventHandler = (EventHandler)Delegate.Combine(showStepEventHandler, value); }
			remove { showStepEventHandler = (EventHandler)Delegate.Remove(showStepEventHandler, value); }
		}

		/// <summary>
		/// Raised when this step need the windows that contains this step bring to the front
		/// </summary>
		private EventHandler bringWindowToFrontEventHandler;

		/// <summary>
		/// Notifies listeners that this step need the windows that contains this step bring to the fron
		/// </summary>
		public event EventHandler BringWindowToFront
		{
			add { bringWindowToFrontEventHandler = (EventHandler)Delegate.Combine(bringWindowToFrontEventHandler, value); }
			remove { bringWindowToFrontEventHandler = (EventHandler)Delegate.Remove(bringWindowToFrontEventHandler, value); }
		}

		/// <summary>
		/// Raises the <see cref="UpdateUI"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected void RaiseUpdateUIEvent(EventArgs e)
		{
			// The field stays null while nobody is subscribed, so raising with no listeners does
			// nothing.
			if (updateUIEventHandler != null)
			{
				// Handlers run synchronously in subscription order with this step as sender. If
				// one throws, the exception reaches the caller and later handlers are skipped.
				updateUIEventHandler(this, e);
			}
		}
			
		/// <summary>
		/// Raises the <see cref="CanProceed"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected void RaiseCanProceedEvent(EventArgs e)
		{
			if (canProceedEventHandler != null)
			{
				// As with UpdateUI, every handler finishes before this method returns.
				canProceedEventHandler(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="ShowStep"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected void RaiseShowStepEvent(EventArgs e)
		{
			if (showStepEventHandler != null)
			{
				showStepEventHandler(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="BringWindowToFront"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected void RaiseBringWindowToFrontEvent(EventArgs e)
		{
			if (bringWindowToFrontEventHandler != null)
			{
				bringWindowToFrontEventHandler(this, e);
			}
		}
		#endregion

		#region IWizardStep Members

		/// <summary>
		/// The wizard, that is the class that hosts this step, specifies the unattended mode to this step.
		/// This property is the only way the unattended mode setting passes on to step instances.
		/// </summary>
		public virtual bool Unattended { get { return false; } }

		/// <summary>
		/// The modules configuration used for installation.
		/// This property is set by the wizard and is read only on all step instances.
		/// </summary>
		public virtual System.Xml.Linq.XElement ModulesConfig { get; set; }

		/// <summary>
		/// Returns or sets a value that indicates if the wizard is running in update mode.
		/// This property is only set by the wizard in update mode.
		/// </summary>
		public virtual bool UpdateMode { get; set; }

		/// <summary>
		/// Returns or sets the configuration containing the steps contained in the wizard 
		/// where this step is inserted.
		/// This property is set by the wizard and is read/write only by step instances.
		/// </summary>
		public virtual StepsConfig StepsConfig { get; set; }

		/// <summary>
		/// Returns or sets the manager for the deployment center server to be used in the installation. 
		/// This property is set by the wizard just before continuing on the installation 
		/// to the Deployment Center.
		/// </summary>
		public virtual DeploymentCenterManager DCManager { get; set; }

		/// <summary>
		/// Returns or sets the manager for the deployment center client object.
		/// This property is set by the wizard when it is available and is read/write only on step instances.
		/// </summary>
		public virtual DeploymentCenterClientManager DccManager { get; set; }

		/// <summary>
		/// Returns or sets the logger object.
		/// This property is set by the wizard just after instanciation and is read/write only on step instances.
		/// </summary>
		public virtual Logger Log { get; set; }

		/// <summary>
		/// Returns or sets the resource configuration object.
		/// This property is set by the wizard just after retrieval from WebAgent Serivce or from
		/// local path if unavailable and is read/write only on step instances.
		/// </summary>
		public virtual DynamicResourcesConfig DynamicResourcesConfig { get; set; }

		/// <summary>
		/// Returns or sets the branding configuration object.
		/// This property is set by the wizard just after instanciation and is available to read on step instances.
		/// </summary>
		public virtual BrandingConfig BrandingConfig { get; set; }

		/// <summary>
		/// Returns or sets a key value colleciton with configurations provided and specific to this step.
		/// If no provided configurations match this step, an empty or null colleciton will be set.
		/// This property is set by the wizard if available and is read only on step instances.
		/// </summary>
		public virtual Dictionary<System.String, System.Object> StepConfigurations { get; set; }
		/// <summary>
		/// Returns the current product installation/update operations class.
		/// </summary>
		public virtual IProductOperations ProductOperations { get; set; }

		/// <summary>
		/// Specifies if this step is enabled and can be initialized.
		/// E.g.: Some steps are necessary to initialize other steps for some porpuse.^
		/// </summary>
		/// <returns>True or false.</returns>
		public virtual System.Boolean CanEnterStep()
		{
			// By default every step can be entered; override to block entry.
			return true;
		}
		/// <summary>
		/// Specifies if this step can be disabled and continue the wizard.
		/// </summary>
		/// <param name="forward">Indicates if the showFirstVisibleStep method is going forward or not;
		///	</param>
		/// <returns>True or false.</returns>
		public virtual System.Boolean CanExitStep(System.Boolean forward)
		{
			// By default a step can be left in both directions, so the forward flag is ignored
			// unless overridden.
			return true;
		}
		/// <summary>
		/// Specifies if is possible to recede from this step.
		/// This method should be overrided so the step class can
		/// perform the necessary operations.
		/// </summary>
		/// <returns>True or false.</returns>
		public abstract System.Boolean CanRecedStep();
		/// <summary>
		/// Executes the necessary operations to initialize the step.
		/// </summary>
		public abstract void EnterStep();
		/// <summary>
		/// Executes the necessary operations to complete a step.
		/// </summary>
		public abstract void ExitStep();
		/// <summary>
		/// Specifies if this step is needed in the wizard.
		/// This method should be overrided so the step class can
		/// perform the necessary operations.
		/// </summary>
		/// <returns>True or false.</returns>
		public abstract System.Boolean IsStepNeeded();
		/// <summary>
		/// Specifies if the next button should be visible or not.
		/// </summary>
		/// <param name="btnVisible">If supplied a value, contains if the button is visible or not.</param>
		/// <returns>True or false.</returns>
		public virtual System.Boolean ShowNextButton(System.Boolean btnVisible)
		{
			// Passing the value through keeps the wizard's proposed visibility: false in gives
			// false out.
			return btnVisible;
		}
		/// <summary>
		/// Specifies if the previous button should be visible or not.
		/// </summary>
		/// <param name="btnVisible">If supplied a value, contains if the button is visible or not.</param>
		/// <returns>True or false.</returns>
		public virtual System.Boolean ShowPreviousButton(System.Boolean btnVisible)
		{
			// Same pass-through as ShowNextButton, for the previous button.
			return btnVisible;
		}

		/// <summary>
		/// Specifies the nex button text.
		/// </summary>
		/// <param name="txtNextButton">If supplied a value, contains the next button text.</param>
		/// <returns>The next button text.</returns>
		public virtual System.String NextButtonText(System.String txtNextButton)
		{
			// The supplied text comes back unchanged, null included; override only to replace the
			// caption for this step.
			return txtNextButton;
		}
		/// <summary>
		/// Specifies the previous button text.
		/// </summary>
		/// <param name="txtPreviousButton">If supplied a value, contains the previous button text.</param>
		/// <returns>The previous button text.</returns>
		public virtual System.String PreviousButtonText(System.String txtPreviousButton)
		{
			return txtPreviousButton;
		}
		#endregion
	}
	#endregion

}
