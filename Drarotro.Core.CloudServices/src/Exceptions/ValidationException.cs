using System;

namespace Drarotro.Core.Exceptions
{
    /// <summary>
    /// A call made in a state or with values that do not allow it.
    /// </summary>
    [Serializable]
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
