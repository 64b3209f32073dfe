/*
 * Picks the InstallShield language ID string for the current thread's culture by matching its
 * exact LCID against a fixed set and returning one of the NativeMethods culture constants.
 */
namespace Drarotro.Platform.WebInstaller.Core
{
    using System.Threading;

    /// <summary>
    /// Auxiliary static methods who handle all ResultHandler localization related tasks.
    /// </summary>
    public static class LocationHelper
    {
        /// <summary>
        /// Gets a ISS language ID from the current language ID.
        /// </summary>
        public static string InstallshieldLocationId
        {
            get
            {
                // The culture is read on every get, so the result follows the calling thread; any
                // LCID not listed here falls to the English ID.
                switch (Thread.CurrentThread.CurrentCulture.LCID)
                {
                    // 1034 and 3082 both yield the ES ID.
                    case 1034:
                        {
                            return NativeMethods.Iscultes;
                        }

                    case 1035:
                        {
                            return NativeMethods.Isculten;
                        }

                    case 1036:
                        {
                            return NativeMethods.Iscultfr;
                        }

                    // 1046 and 2070 both yield the PT ID; this switch never returns the BR
                    // constant.
                    case 1046:
                        {
                            return NativeMethods.Iscultpt;
                        }

                    case 2070:
                        {
                            return NativeMethods.Iscultpt;
                        }

                    case 3082:
                        {
                            return NativeMethods.Iscultes;
                        }

                    default:
                        {
                            return NativeMethods.Isculten;
                        }
                }
            }
        }
    }
}
