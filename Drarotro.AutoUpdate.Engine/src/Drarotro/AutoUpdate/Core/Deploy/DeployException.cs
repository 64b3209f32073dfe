/*
 * Signals a failed deployment, either with a given message or by wrapping another exception.
 */
using System;

namespace Drarotro.AutoUpdate.Core.Deploy
{
    public class DeployException : Exception
    {
        public DeployException(String msg) : base(msg) { }

        /// <summary>
        /// The wrapped exception stays reachable as InnerException, while Message is always the
        /// fixed text.
        /// </summary>
        public DeployException(Exception ex) : base("error while deploying.", ex) { }
    }
}
