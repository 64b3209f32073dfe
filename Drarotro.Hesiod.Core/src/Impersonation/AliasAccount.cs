/*
 * Runs code under another Windows account. The constructors store the user, domain and password.
 * BeginImpersonation logs that account on, duplicates its token at impersonation level and makes
 * the current thread impersonate it. EndImpersonation undoes this and closes both token handles.
 * The handles and the impersonation context live in fields, so Begin and End must be paired on the
 * same instance. Win32 failures become an ImpersonationException that carries the error code and
 * the account.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Drarotro.Hesiod.Core.Properties;
using Drarotro.Hesiod.Core.Impersonation.Exceptions;

namespace Drarotro.Hesiod.Core.Impersonation
{
    /// <summary>
	/// Summary description for AliasAcount.
	/// </summary>
	public class AliasAccount
	{
        #region Constants

        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int SecurityImpersonation = 2;

        #endregion Constants

        #region Variables

        private string mUserName = null;
        private string mPassword = null;
        private string mDomainName = null;
        /// <summary>
        /// Set by BeginImpersonation and cleared by EndImpersonation; non-null means impersonation
        /// is active.
        /// </summary>
        private WindowsImpersonationContext mImpersonatedUser = null;
        private IntPtr mTokenHandle = new IntPtr(0);
        private IntPtr mDupeTokenHandle = new IntPtr(0);

        #endregion Variables

        #region dll imports

        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern int LogonUserA(String lpszUserName, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern int FormatMessage(int dwFlags, ref IntPtr lpSource, int dwMessageId, int dwLanguageId, ref String lpBuffer, int nSize, ref IntPtr Arguments);

        #endregion dll imports

        #region Properties

        public string UserName
        {
            get { return mUserName; }
        }

        public string DomainName
        {
            get { return mDomainName; }
        }

        /// <summary>
        /// While impersonation is active this reports the impersonated account, because
        /// WindowsIdentity.GetCurrent reads the thread's token.
        /// </summary>
        public string CurrentWindowsUsername
        {
            get { return WindowsIdentity.GetCurrent().Name; }
        }

        #endregion Properties

        #region Constructors

        //note this may not always be right
        public AliasAccount(string username, string password)
        {
            // "DOMAIN\name" gives domain DOMAIN and user name. With no backslash the domain stays
            // null. With more than one backslash only the first two parts are used.
            string[] unameBits = username.Split('\\');
            if (unameBits.Length > 1)
            {
                mDomainName = unameBits[0];
                mUserName = unameBits[1];
            }
            else
            {
                mUserName = username;
            }
            mPassword = password;
        }

        /// <summary>
        /// The domain is passed separately, so username is stored exactly as given.
        /// </summary>
        public AliasAccount(string username, string password, string domainname)
        {
            mUserName = username;
            mPassword = password;
            mDomainName = domainname;
        }

        #endregion Constructors

        /// <summary>
        /// Begin impersonating another user account
        /// </summary>
        /// <exception cref="ImpersonationException">LogonUser Failed</exception>
        public void BeginImpersonation()
        {
            int lastError = 0;

            // always initialise to zero
            mTokenHandle = IntPtr.Zero;
            mDupeTokenHandle = IntPtr.Zero;

            // logon user to get a token to impersonate
            if (LogonUserA(mUserName, mDomainName, mPassword, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref mTokenHandle) == 0)
            {
                // LogonUserA returns zero on failure. SetLastError on the import keeps the Win32
                // error readable here, and FormatMessage turns it into the exception text.
                lastError = Marshal.GetLastWin32Error();
                throw new ImpersonationException((int)lastError, GetErrorMessage(lastError), mUserName, mDomainName);
            }

            // duplicate token for impersonation
            if (!DuplicateToken(mTokenHandle, SecurityImpersonation, ref mDupeTokenHandle))
            {
                lastError = Marshal.GetLastWin32Error();
                // The logon token is closed before throwing, so it does not stay open when
                // impersonation never begins.
                CloseHandle(mTokenHandle);
                throw new ImpersonationException((int)lastError, Resources.RES_UnableToDuplicateToken, mUserName, mDomainName);
            }

            // finally create new windows identity from this token
            WindowsIdentity win32Identity = new WindowsIdentity(mDupeTokenHandle);

            // and impersonate...
            mImpersonatedUser = win32Identity.Impersonate();
        }

        /// <summary>
        /// Completed a previously successful BeginImpersonation()
        /// </summary>
        public void EndImpersonation()
        {
            // Calling this without a successful BeginImpersonation, or a second time, does
            // nothing. Undo restores the thread's identity before the tokens it used are closed.
            if (mImpersonatedUser != null)
            {
                mImpersonatedUser.Undo();

                mImpersonatedUser = null;

                if (mTokenHandle != IntPtr.Zero)
                {
                    CloseHandle(mTokenHandle);
                }

                if (mDupeTokenHandle != IntPtr.Zero)
                {
                    CloseHandle(mDupeTokenHandle);
                }
            }
        }

        private string GetErrorMessage(int errorCode)
        {
            int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

            int messageSize = 255;

            string lpMsgBuf = null;

            // Asks the system message table for the text of errorCode, with inserts ignored and
            // the buffer allocated by the call.
            int dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS;

            IntPtr ptrlpSource = IntPtr.Zero;
            IntPtr prtArguments = IntPtr.Zero;

            int retVal = FormatMessage(dwFlags, ref ptrlpSource, errorCode, 0, ref lpMsgBuf, messageSize, ref prtArguments);
            // A zero return means no text was produced, so an exception with the code appended is
            // thrown instead of returning null.
            if (retVal == 0)
            {
                throw new Exception(Resources.RES_FailedToFormatMessageForErrorCode + " " + errorCode.ToString() + ". ");
            }

            string sMsg;
            sMsg = lpMsgBuf;

            return sMsg;
        }


    }
}
