using System.Diagnostics.CodeAnalysis;
using System.Security.Authentication;
using Drarotro.Platform.WebInstaller.Core.Properties;

using UpdateEngine = Drarotro.AutoUpdate.Engine.ModuleUpdateEngine;
using ClientEngine = Drarotro.AutoUpdateClient.Engine.ModuleUpdateEngine;
using UpdateException = Drarotro.AutoUpdate.Core.UpdateException;

namespace Drarotro.Platform.WebInstaller.Core.Managers
{
	/// <summary>
	/// Class to manage downloads of files and checking them for errors
	/// </summary>
    internal class DownloadManager
    {
    }
}
