/*
 * Exception for impersonation failures. The four-argument constructor builds its message from a
 * resource format with user, domain, Win32 error number and detail text, and keeps the number in
 * win32ErrorNumber.
 */
using System;

namespace Drarotro.Hesiod.Core.Impersonation.Exceptions
{
    public class ImpersonationException : Exception
    {
        public readonly int win32ErrorNumber;

        public ImpersonationException(string msg)
            : base(msg)
        {
        }

        public ImpersonationException(int win32ErrorNumber, string msg, string username, string domainname)
            : base(string.Format(Properties.Resources.RES_ImpersonationOfFailed,
                                 username, domainname, win32ErrorNumber, msg))
        {
            this.win32ErrorNumber = win32ErrorNumber;
        }
    }
}
