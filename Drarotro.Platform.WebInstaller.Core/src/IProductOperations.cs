using System.Collections.Generic;
using System.Xml.Linq;

namespace Drarotro.Platform.WebInstaller.Core
{
	/// <summary>
	/// Contains members definitions to be implemented 
	/// by update and install operations classes.
	/// </summary>
	public interface IProductOperations
	{
		/// <summary>
		/// Indicates if running in update mode.
		/// </summary>
		bool UpdateMode { get; set; }

		/// <summary>
		/// Indicates if running in server mode.
		/// </summary>
		bool IsServer { get; set; }

		/// <summary>
		/// Executes the required operations depending on the modules config.
		/// </summary>
		/// <param name="modulesConfig">The modules configuration.</param>
		void ExecutePostInstallationOperations(XElement modulesConfig);
		/// <summary>
		/// Returns the previous versions of the current products.
		/// </summary>
		ICollection<ProductVersion> ProductPreviousVersions { get;}
		/// <summary>
		/// Gets or sets the existing logger class.
		/// </summary>
		Logger Log { get; set; }
	}
}
