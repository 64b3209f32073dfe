using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Drarotro.Platform.WebInstaller.Core
{
    #region IWizardStep Interface
    /// <summary>
	/// Interface to be implement by all the classes that handles a step in the wizard.
	/// </summary>
	public interface IWizardStep
	{
		#region Events
		/// <summary>
		/// Raised when this step can proceed to the next disclosers on the wizard.
		/// </summary>
		event EventHandler CanProceed;
		/// <summary>
		/// Raised when this step need the windows that contains this step bring to the front
		/// </summary>
		event EventHandler BringWindowToFront;
		/// <summary>
		/// Raised when this step need to be show to the user
		/// </summary>
		event EventHandler ShowStep;
		/// <summary>
		/// Raised when this step need be can recive all data from datasource.
		/// </summary>
		event EventHandler UpdateUI;
		#region Properties
		
		/// <summary>
		/// The wizard, that is the class that hosts this step, specifies the unattended mode to this step.
		/// This property is the only way the unattended mode setting passes on to step instances.
		/// </summary>
		bool Unattended
		{
			// This is get-only, so the wizard cannot assign it through this interface.
			// BaseWizardStep always returns false, so a step derived from it is unattended only if
			// it overrides this property.
			get;
		}
		
		/// <summary>
		/// Returns or sets a value that indicates if the wizard is running in update mode.
		/// This property is only set by the wizard in update mode.
		/// </summary>
		bool UpdateMode
		{
			// In BaseWizardStep this is false until the wizard assigns it, so code that runs
			// before that sees install mode.
			get; set;
		}
		
		/// <summary>
		/// Returns or sets the configuration containing the steps contained in the wizard 
		/// where this step is inserted.
		/// This property is set by the wizard and is read/write only by step instances.
		/// </summary>
		StepsConfig StepsConfig
		{
			get; set;
		}
		
		/// <summary>
		/// The modules configuration used for installation.
		/// This property is set by the wizard and is read only on all step instances.
		/// </summary>
		XElement ModulesConfig
		{
			// In BaseWizardStep this is null until assigned, so steps that parse it must not do so
			// before the wizard sets it.
			get; set;
		}
		
		/// <summary>
		/// Returns or sets the resource configuration object.
		/// This property is set by the wizard just after retrieval from WebAgent Serivce or from
		/// local path if unavailable and is read/write only on step instances.
		/// </summary>
		DynamicResourcesConfig DynamicResourcesConfig
		{
			get; set;
		}

		/// <summary>
		/// Returns or sets the branding configuration object.
		/// This property is set by the wizard just after instanciation and is available to read on step instances.
		/// </summary>
		BrandingConfig BrandingConfig
		{
			get; set;
		}

		/// <summary>
		/// Returns or sets the manager for the deployment center server to be used in the installation. 
		/// This property is set by the wizard just before continuing on the installation 
		/// to the Deployment Center.
		/// </summary>
		DeploymentCenterManager DCManager
		{
			// This is assigned late in the flow, so steps shown before the Deployment Center stage
			// can find it null.
			get; set;
		}
		
		/// <summary>
		/// Returns or sets the manager for the deployment center client object.
		/// This property is set by the wizard when it is available and is read/write only on step instances.
		/// </summary>
		DeploymentCenterClientManager DccManager
		{
			get; set;
		}
		
		/// <summary>
		/// Returns or sets the logger object.
		/// This property is set by the wizard just after instanciation and is read/write only on step instances.
		/// </summary>
		Logger Log
		{
			// This is null until the wizard assigns it after instantiation, so a step's
			// constructor cannot log through it.
			get; set;
		}
		
		/// <summary>
		/// Returns or sets a key value colleciton with configurations provided and specific to this step.
		/// If no provided configurations match this step, an empty or null colleciton will be set.
		/// This property is set by the wizard if available and is read only on step instances.
		/// </summary>
		Dictionary<string, object> StepConfigurations
		{
			// Callers must handle both null and empty. For a Dictionary, TryGetValue avoids a
			// KeyNotFoundException for absent keys.
			get; set;
		}
		
		/// <summary>
		/// Returns the current product installation/update operations class.
		/// </summary>
		IProductOperations ProductOperations
		{
			// IProductOperations carries its own UpdateMode and Log. BaseWizardStep stores this
			// reference as given and copies neither value into it.
			get; set;
		}
		#endregion
		#region Methods
			/// <summary>
			/// Specifies if this step is enabled and can be initialized.
			/// E.g.: Some steps are necessary to initialize other steps for some porpuse.^
			/// </summary>
			/// <returns>True or false.</returns>
			bool CanEnterStep();
			
			/// <summary>
			/// Specifies if this step can be disabled and continue the wizard.
			/// </summary>
			/// <param name="forward">Indicates if the showFirstVisibleStep method is going forward or not;
			///	</param>
			/// <returns>True or false.</returns>
			bool CanExitStep(bool forward);
			
			/// <summary>
			/// Specifies if is possible to recede from this step.
			/// This method should be overrided so the step class can
			/// perform the necessary operations.
			/// </summary>
			/// <returns>True or false.</returns>
			bool CanRecedStep();
			
			/// <summary>
			/// Executes the necessary operations to initialize the step.
			/// </summary>
			void EnterStep();
			
			/// <summary>
			/// Executes the necessary operations to complete a step.
			/// </summary>
			void ExitStep();
			
			/// <summary>
			/// Specifies if this step is needed in the wizard.
			/// This method should be overrided so the step class can
			/// perform the necessary operations.
			/// </summary>
			/// <returns>True or false.</returns>
			bool IsStepNeeded();
			
			/// <summary>
			/// Specifies if the next button should be visible or not.
			/// </summary>
			/// <param name="btnVisible">If supplied a value, contains if the button is visible or not.</param>
			/// <returns>True or false.</returns>
			bool ShowNextButton(bool btnVisible);
			
			/// <summary>
			/// Specifies if the previous button should be visible or not.
			/// </summary>
			/// <param name="btnVisible">If supplied a value, contains if the button is visible or not.</param>
			/// <returns>True or false.</returns>
			bool ShowPreviousButton(bool btnVisible);

			/// <summary>
			/// Specifies the nex button text.
			/// </summary>
			/// <param name="txtNextButton">If supplied a value, contains the next button text.</param>
			/// <returns>The next button text.</returns>
			string NextButtonText(string txtNextButton);
			
			/// <summary>
			/// Specifies the previous button text.
			/// </summary>
			/// <param name="txtPreviousButton">If supplied a value, contains the previous button text.</param>
			/// <returns>The previous button text.</returns>
			string PreviousButtonText(string txtPreviousButton);
		#endregion
		#endregion
	}
	#endregion
}
