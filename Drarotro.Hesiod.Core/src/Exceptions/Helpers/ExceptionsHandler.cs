using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Drarotro.Athena.Core;
using System;

namespace Drarotro.Hesiod.Core.Exceptions.Helpers
{
    /// <summary>
    /// Method handler which captures exceptions. No one should call the helper. 
	/// The exceptions engine will call this helper automatically for you.
    /// </summary>
    public static class ExceptionsHandler
    {
        /// <summary>
        /// Method handler which captures exceptions.
        /// </summary>
        /// <param name="ex">Captured exception.</param>
        /// <param name="logicalLayer">Logical layer of the raised exception.</param>
        /// <returns>A boolean value indicating if operation was succesfully.</returns>
        public static bool ApplyPolicy(Exception ex, LogicalLayer logicalLayer)
        {
            // Passes the exception and layer through unchanged to the ApplyPolicy extension, and
            // returns its result as is.
            return ex.ApplyPolicy(logicalLayer);
        }
    }
}
