using System;

namespace Drarotro.Platform.WebInstaller.Core.Interfaces
{
	/// <summary>
	/// Contains the definition of the wrapper of the Win32 Operations.
	/// </summary>
	public interface IWin32Api
	{
		/// <summary>
		/// Shares the directory.
		/// </summary>
		/// <param name="strServer">The STR server.</param>
		/// <param name="dwLevel">The dw level.</param>
		/// <param name="buf">The buf.</param>
		/// <param name="parmerr">The parmerr.</param>
		/// <returns></returns>
		int NetShareAdd(string strServer, int dwLevel, IntPtr buf, IntPtr parmerr);
		/// <summary>
		/// Determines whether [is windows XP].
		/// </summary>
		/// <returns>Windows XP or not</returns>
		bool IsWindowsXP();
	}
}
