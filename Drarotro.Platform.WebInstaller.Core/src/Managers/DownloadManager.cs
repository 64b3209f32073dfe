using System.Diagnostics.CodeAnalysis;
using System.Security.Authentication;
using Drarotro.Platform.WebInstaller.Core.Properties;

namespace Drarotro.Platform.WebInstaller.Core.Managers
{
	/// <summary>
	/// Class to manage downloads of files and checking them for errors
	/// </summary>
    internal class DownloadManager
    {
    }
}
