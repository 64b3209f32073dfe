using System.Diagnostics.CodeAnalysis;
using Drarotro.Platform.WebInstaller.Core.Properties;
using Microsoft.Win32;

namespace Drarotro.Platform.WebInstaller.Core.Managers
{
	/// <summary>
	/// Class to manage the install of applications
	/// </summary>
    internal class InstallManager
    {
    }
}
