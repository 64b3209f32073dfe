/*
 * Declares an assembly-internal exception that carries a message, optionally wrapping the
 * exception that caused it.
 */
using System;

namespace Drarotro.AutoUpdate.Engine.Exceptions
{
    class AutoUpdateEngineException : Exception
    {
        //Constructors
        public AutoUpdateEngineException(string msg) : base(msg) { }
        public AutoUpdateEngineException(string msg, Exception ex) : base(msg, ex) { }
    }
}
