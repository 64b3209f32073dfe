namespace Drarotro.Platform.WebInstaller.Core
{
	/// <summary>
	/// Event types that the installation can return.
	/// </summary>
	public enum InstallEventType
	{
		/// <summary>
		/// Error is zero, so an unset InstallEventType reads as Error.
		/// </summary>
		Error=0,
		Reboot=1,
		Warning=2,
		Success=3
	}
}
