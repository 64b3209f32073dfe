using System;

namespace Drarotro.AutoUpdate.Core.Licensing.Exceptions
{
    /// <summary>
    /// Represents an exception of type <see cref="Exception"/> that occurs in the LicenseManager,
    /// </summary>
    [Serializable]
    public class LicenseManagerException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance of <see cref="LicenseManagerException"/>.
        /// </summary>
        public LicenseManagerException()
            : base()
        { }

        /// <summary>
        /// Creates a new instance of <see cref="LicenseManagerException"/>.
        /// <para>The error message that explains the reason for the exception.</para>
        /// </summary>
        public LicenseManagerException(string message)
            : base(message)
        { }

        /// <summary>
        /// Creates a new instance of <see cref="LicenseManagerException"/> with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object datat about the exception being thrown.</param>
        /// <param name="context">The <see cref="System.Runtime.Serialization.StreamingContext"/> that ocntains the contextual information about the source or destination.</param>
        protected LicenseManagerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Creates a new instance of <see cref="LicenseManagerException"/> with a reference to a inner excetion.
        /// </summary>
        /// <param name="message">A error message explaining why the exception occured.</param>
        /// <param name="innerException">A reference to the inner exception.</param>
        public LicenseManagerException(string message, Exception innerException)
            : base(message, innerException)
        { }

        #endregion
    }
}
