using System;

namespace Drarotro.Core.Exceptions
{
    /// <summary>
    /// An error the code did not expect, such as a plug-in catalog that could not be composed.
    /// </summary>
    [Serializable]
    public class UnexpectedException : Exception
    {
        public UnexpectedException(string message)
            : base(message)
        {
        }
    }
}
