/*
 * Exception type that carries only a message string.
 */
using System;

namespace Drarotro.Hesiod.Core.Exceptions
{
    public class HesiodCoreException : Exception
    {
        public HesiodCoreException(string msg) : base(msg)
        {

        }
    }
}
