/*
 * Runs code under another Windows account: LogonUser yields a token, WindowsIdentity.Impersonate
 * switches the calling thread to it, and the resulting context is kept in static properties that
 * every method shares. Credentials come either from the caller or from ProtectedData-encrypted
 * registry values read by DecryptData. Tokens for the new-credentials and batch logon types are
 * cached in separate slots and reused by later begin calls until DestroyImpersonationContext
 * closes them. EndImpersonateStoredUser only reverts the thread, and the impersonationActive flag
 * decides whether Undo runs. Helpers add Allow rules to file and folder ACLs and resolve account
 * names.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Security;
using Drarotro.Hesiod.Core.Properties;

namespace Drarotro.Hesiod.Core.Impersonation
{
    public static class Impersonation
    {
        /// <summary>
        /// Passed as the entropy to every ProtectedData.Unprotect call in DecryptData. It must
        /// equal the entropy used when the registry values were protected, or Unprotect throws and
        /// DecryptData returns empty strings.
        /// </summary>
        private static byte[] s_aditionalEntropy = { 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE that holds the protected SVC_ values.
        /// TestImpersonateGivenUser and GetInstanceConfigurationFile append subkey names to it.
        /// </summary>
        private static string svcPath = @"SOFTWARE\Ixriren";

        #region Dll Imports
        /// <summary>
        /// LogonUser logon types: NEW_CREDENTIALS (9) keeps the caller's identity locally and uses
        /// the given credentials only for outbound network access, while INTERACTIVE (2) and BATCH
        /// (4) create a full local logon. LOGON_TYPE_PROVIDER_DEFAULT (0) selects the default logon
        /// provider.
        /// </summary>
        private const int LOGON_TYPE_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_BATCH = 4;
        private const int LOGON_TYPE_PROVIDER_DEFAULT = 0;

        //Log on locally
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, string passWord, int logonType, int logonProvider, ref IntPtr accessToken);

        [DllImport("Kernel32.dll")]
        static extern int GetLastError();

        /// <summary>
        /// Releases tokens returned by LogonUser; in this class only DestroyImpersonationContext
        /// calls it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hToken);

        #endregion

        #region Variables
        /// <summary>
        /// The access token for the current impersonated thread
        /// </summary>
        public static IntPtr CurrentAccessToken { get; set; }

        /// <summary>
        /// The access token for the current impersonated thread BATCH
        /// </summary>
        public static IntPtr CurrentBatchAccessToken { get; set; }

        /// <summary>
        /// True if batch was used 
        /// </summary>
        public static bool BatchModeEnabled { get; set; }

        /// <summary>
        /// The impersonation context that the impersonated thread is running
        /// </summary>
        public static WindowsImpersonationContext CurrentImpersonationContext { get; set; }

        /// <summary>
        /// Controls the state of the impersonation thread
        /// </summary>
        public static bool impersonationActive { get; set; }
        #endregion

        #region Impersonation

        /// <summary>
        /// Test if remote user is able to logon
        /// </summary>
        /// <param name="pUser">User Name</param>
        /// <param name="pDomain">Domain where the user is</param>
        /// <param name="pPassword">Password for the user</param>
        public static void TestRemoteLoginGivenUser(string pDomain, string pUser, string pPassword)
        {
            try
            {
                // BeginImpersonateGivenUser takes domain, password, user in that order, unlike
                // this method's domain, user, password. Passing false selects the NEW_CREDENTIALS
                // logon type.
                BeginImpersonateGivenUser(pDomain, pPassword, pUser, false);
                // Undoes the context pushed just above. DestroyImpersonationContext then closes
                // the token and clears the cached handles.
                EndImpersonateStoredUser();
                DestroyImpersonationContext();
            }
            catch (Exception ex)
            {
                // Any failure, including an ImpersonationException from the logon itself, is
                // wrapped again with error number 0, and line breaks are removed so the message
                // stays on one line.
                string messageBase = Properties.Resources.RES_ImpersonationError + " " + ex.Message;
                messageBase = messageBase.Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "");
                throw new Exceptions.ImpersonationException(0, messageBase, pUser, pDomain);
            }
        }


        /// <summary>
        /// Test if remote user is able to access buffer
        /// </summary>
        /// <param name="pUser">User Name</param>
        /// <param name="pDomain">Domain where the user is</param>
        /// <param name="pPassword">Password for the user</param>
        public static void TestImpersonateGivenUser(string pDomain, string pUser, string pPassword)
        {
            try
            {
                // Reads PathSetupN from the WindowsService300 subkey. A missing key or value
                // raises NullReferenceException, which the outer catch wraps like any other
                // failure.
                string path = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(svcPath + @"\WindowsService300").GetValue("PathSetupN").ToString();

                // Is remote?
                bool LocalAccess = !(path.Substring(0, 2).Equals(@"\\"));

                // A path starting with two backslashes is a UNC share, so LocalAccess is false and
                // NEW_CREDENTIALS is used for network access; any other path gets an interactive
                // logon. A path shorter than two characters makes Substring throw, which is caught
                // below.
                BeginImpersonateGivenUser(pDomain, pPassword, pUser, LocalAccess);

                // The finally block reverts and tears down the impersonation even when File.Open
                // fails, so the thread is back on its own identity before the outer catch wraps
                // the error.
                try
                {
                    // Test access
                    File.Open(path, FileMode.Open).Dispose();
                }
                finally
                {
                    // Release Impersonation
                    EndImpersonateStoredUser();
                    DestroyImpersonationContext();
                }
            }
            catch (Exception ex)
            {
                string messageBase = Properties.Resources.RES_ImpersonationError + " " + ex.Message;
                messageBase = messageBase.Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "");
                throw new Exceptions.ImpersonationException(0, messageBase, pUser, pDomain);
            }
        }

        /// <summary>
        /// Impersonates the given user
        /// </summary>
        public static void BeginImpersonateGivenUser(string pDomain, string pPassword, string pUser, bool localAccess)
        {
            string sCurrentUser = GetCurrentUser();

            // Check credentials
            if (pDomain.Length == 0 || pUser.Length == 0)
            {
                // Only domain and user are checked, so an empty password is passed on to
                // LogonUser. A null domain or user throws NullReferenceException here instead.
                throw new Exceptions.ImpersonationException(Resources.RES_EmptyCredentials);
            }

            // LogonUser fills this handle and leaves it zero on failure.
            IntPtr loggedAccount = IntPtr.Zero;

            int logonType = LOGON32_LOGON_NEW_CREDENTIALS;
            if (localAccess)
            {
                logonType = LOGON32_LOGON_INTERACTIVE;
            }

            // LogonUser returns false on failure and leaves the reason in the thread's last Win32
            // error, which SetLastError = true makes readable through Marshal.GetLastWin32Error.
            if (LogonUser(pUser, pDomain, pPassword, logonType, LOGON_TYPE_PROVIDER_DEFAULT, ref loggedAccount))
            {
                // This is the same slot the stored-user path reuses, so
                // DestroyImpersonationContext must run before BeginImpersonateStoredUser, or that
                // call impersonates this token.
                CurrentAccessToken = loggedAccount;
                // Impersonate changes the identity of the calling thread only. The returned
                // context is what Undo later uses to revert it.
                WindowsImpersonationContext wiContext = new WindowsIdentity(loggedAccount).Impersonate();
                CurrentImpersonationContext = wiContext;
                impersonationActive = true;
            }
            else
            {
                // Log Fail Impersonation
                Log.LogHandler.Trace(string.Empty, Resources.RES_ImpersonationError, Resources.RES_ImpersonationErrorInvalidCredentials + " (" + Marshal.GetLastWin32Error().ToString() + ")", 0, 0, TraceEventType.Warning);

                // Throw exception
                throw new Exceptions.ImpersonationException(Marshal.GetLastWin32Error(), new Win32Exception().Message, pUser, pDomain);
            }
        }

        /// <summary>
        /// Calls impersonation getting the credentials stored in the registry
        /// </summary>
        public static void BeginImpersonateStoredUser()
        {
            // BatchModeEnabled is set only after a successful begin. If the logon throws, the flag
            // keeps its previous value.
            BeginImpersonateStoredUserInternal(LOGON32_LOGON_NEW_CREDENTIALS);
            BatchModeEnabled = false;
        }

        /// <summary>
        /// Same as BeginImpersonateStoredUser but uses the batch logon type and the batch token
        /// slot. ExecuteImpersonatedSyncCommand reads BatchModeEnabled to choose this path again.
        /// </summary>
        public static void BeginImpersonateStoredUserBatch()
        {
            BeginImpersonateStoredUserInternal(LOGON32_LOGON_BATCH);
            BatchModeEnabled = true;
        }
        /// <summary>
        /// Shared body of both stored-user begins. It decrypts the registry credentials, reuses the
        /// cached token for this logon type if there is one, and otherwise logs on and caches the
        /// new token before impersonating. Any type other than NEW_CREDENTIALS uses the batch slot.
        /// </summary>
        private static void BeginImpersonateStoredUserInternal(int type)
        {

            string pDomain = String.Empty;
            string pPassword = String.Empty;
            string pUser = String.Empty;

            string sCurrentUser = GetCurrentUser();

            // Get credentials from registry
            DecryptData(out pDomain, out pPassword, out pUser);

            // Check credentials
            if (pDomain.Length == 0 || pUser.Length == 0)
            {
                // DecryptData returns empty strings when the registry read or decryption fails, so
                // that failure surfaces here as the empty-credentials error.
                throw new Exceptions.ImpersonationException(Resources.RES_EmptyCredentials);
            }

            // A cached token skips LogonUser entirely, so credentials changed in the registry take
            // effect only after DestroyImpersonationContext clears the slot. The credentials are
            // still decrypted and checked before this test.
            if (type == LOGON32_LOGON_NEW_CREDENTIALS)
            {
                if (CurrentAccessToken != IntPtr.Zero)
                {
                    WindowsImpersonationContext wiContext = new WindowsIdentity(CurrentAccessToken).Impersonate();
                    CurrentImpersonationContext = wiContext;
                    impersonationActive = true;
                    return;
                }
            }
            else
            {
                if (CurrentBatchAccessToken != IntPtr.Zero)
                {
                    WindowsImpersonationContext wiContext = new WindowsIdentity(CurrentBatchAccessToken).Impersonate();
                    CurrentImpersonationContext = wiContext;
                    impersonationActive = true;
                    return;
                }
            }

            IntPtr loggedAccount = IntPtr.Zero;

            // On success the token is cached in the slot for its type, and impersonation starts
            // after the if/else.
            if (LogonUser(pUser, pDomain, pPassword, type, LOGON_TYPE_PROVIDER_DEFAULT, ref loggedAccount))
            {
                if (type == LOGON32_LOGON_NEW_CREDENTIALS)
                {
                    CurrentAccessToken = loggedAccount;
                }
                else
                {
                    CurrentBatchAccessToken = loggedAccount;
                }
            }
            else
            {
                // Log Fail Impersonation
                Log.LogHandler.Trace(string.Empty, Resources.RES_ImpersonationError, Resources.RES_ImpersonationErrorInvalidCredentials + " (" + Marshal.GetLastWin32Error().ToString() + ")", 0, 0, TraceEventType.Warning);

                // Throw exception
                impersonationActive = false;
                // The flag is cleared before throwing, so later End or Destroy calls skip Undo.
                throw new Exceptions.ImpersonationException(Marshal.GetLastWin32Error(), new Win32Exception().Message, pUser, pDomain);
            }

            WindowsImpersonationContext wiContext2 = new WindowsIdentity(loggedAccount).Impersonate();
            CurrentImpersonationContext = wiContext2;
            impersonationActive = true;
        }

        /// <summary>
        /// Executes a sync command Using impersonation
        /// </summary>
        public static long ExecuteImpersonatedSyncCommand(string command, string parameters)
        {
            // BatchModeEnabled, set by the last stored-user begin, chooses the logon type and
            // token slot. It starts false, so the first call uses NEW_CREDENTIALS.
            IntPtr accessToken = IntPtr.Zero;

            if (BatchModeEnabled)
            {
                // When impersonation is not active, the stored user is logged on or its cached
                // token reused. The thread stays impersonating after this method returns.
                if (!impersonationActive)
                {
                    BeginImpersonateStoredUserBatch();
                }
                accessToken = CurrentBatchAccessToken;
            }
            else
            {
                if (!impersonationActive)
                {
                    BeginImpersonateStoredUser();
                }
                accessToken = CurrentAccessToken;
            }

            // The token can be zero when impersonation was already active from another path, for
            // example BeginImpersonateGivenUser while BatchModeEnabled is true; nothing is
            // launched then. Otherwise command and parameters are joined with one space.
            if (accessToken != IntPtr.Zero)
            {
                ProcessAsUser.Launch(command + " " + parameters, accessToken);
            }

            // The launched process's outcome is not read; the result is always 0.
            return 0;
        }

        /// <summary>
        /// Full teardown: reverts the thread if impersonating, disposes the context, then closes
        /// both cached tokens and zeroes them, so the next stored-user begin calls LogonUser again.
        /// </summary>
        public static void DestroyImpersonationContext()
        {
            if (impersonationActive)
            {
                string sCurrentUser = GetCurrentUser();

                // Undo returns the thread to the identity it had before Impersonate.
                CurrentImpersonationContext.Undo();
                impersonationActive = false;
            }

            if (CurrentImpersonationContext != null)
            {
                CurrentImpersonationContext.Dispose();
            }

            if (CurrentBatchAccessToken != IntPtr.Zero)
            {
                CloseHandle(CurrentBatchAccessToken);
                Thread.Sleep(50);
                // Zeroing the slot stops a later begin from reusing a handle that is already
                // closed.
                CurrentBatchAccessToken = IntPtr.Zero;
            }

            if (CurrentAccessToken != IntPtr.Zero)
            {
                CloseHandle(CurrentAccessToken);
                Thread.Sleep(50);
                CurrentAccessToken = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Release impersonation token
        /// </summary>
        public static void EndImpersonateStoredUser()
        {
            // Reverts the thread but keeps both tokens cached, so the next stored-user begin
            // reuses them without LogonUser. Errors from Undo are logged, not thrown, and the flag
            // is cleared in either case.
            try
            {
                if (impersonationActive)
                {
                    string sCurrentUser = GetCurrentUser();

                    CurrentImpersonationContext.Undo();
                    impersonationActive = false;
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                Log.LogHandler.HandledError("Ixriren", Resources.RES_ImpersonationError, ex, 0, 0, TraceEventType.Critical);
                impersonationActive = false;
            }
        }

        #endregion

        #region Utils

        /// <summary>
        /// Grants permitions to a directory
        /// </summary>
        /// <param name="identityReference">IdentityRefence</param>
        /// <param name="Dir">Folder path</param>
        public static void GrantReadPermissionsToDirectory(IdentityReference identityReference, string Dir)
        {
            // Reads the directory's current ACL, adds Allow rules for the identity and writes the
            // ACL back, so existing rules are kept. The caller needs rights to read and change the
            // ACL.
            DirectorySecurity security = Directory.GetAccessControl(Dir);
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.Read, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.ReadData, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.ReadData, AccessControlType.Allow));

            Directory.SetAccessControl(Dir, security);
        }

        /// <summary>
        /// Grants permitions to a directory
        /// </summary>
        /// <param name="identityReference">IdentityRefence</param>
        /// <param name="Dir">Folder path</param>
        public static void GrantPermissionsToDirectory(IdentityReference identityReference, string Dir)
        {
            // Same read, add and write-back pattern as above, granting Read and Write.
            DirectorySecurity security = Directory.GetAccessControl(Dir);
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.Read, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.Write, AccessControlType.Allow));

            Directory.SetAccessControl(Dir, security);
        }

        /// <summary>
        /// Grants permitions to a file
        /// </summary>
        /// <param name="identityReference">IdentityRefence</param>
        /// <param name="file">File path</param>
        public static void GrantPermissionsToFile(IdentityReference identityReference, string file)
        {
            // File counterpart of GrantPermissionsToDirectory, with the same Read and Write rules.
            FileSecurity security = File.GetAccessControl(file);
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.Read, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(identityReference, FileSystemRights.Write, AccessControlType.Allow));

            File.SetAccessControl(file, security);
        }


        /// <summary>
        /// Get the EveryOne user identity
        /// </summary>
        /// <returns></returns>
        public static IdentityReference GetEveryoneUser()
        {
            // WorldSid is the well-known Everyone SID. Translating it gives the account name in
            // the system's language, such as Everyone on an English system.
            return new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
        }

        /// <summary>
        /// Returns current and impersonated token indentities
        /// </summary>
        public static void GetCurrentAndImpersonatedToken(out IdentityReference Current, out IdentityReference Impersonated)
        {
            // Any active impersonation is ended first, so WindowsIdentity.GetCurrent below reports
            // the thread's own account rather than the impersonated one.
            if (impersonationActive)
            {
                EndImpersonateStoredUser();
            }

            SecurityIdentifier CurIdent = WindowsIdentity.GetCurrent().User;
            Current = CurIdent.Translate(typeof(NTAccount));

            // This begins impersonation only to end it a few lines later, which also logs on and
            // caches the stored token if none is cached yet.
            BeginImpersonateStoredUser();
            // With the NEW_CREDENTIALS logon type the token's User is the caller, so the stored
            // account is named from the stored credentials.
            string pDomain, pPassword, pUser;
            DecryptData(out pDomain, out pPassword, out pUser);
            Impersonated = new NTAccount(pDomain, pUser);
            // The thread is left not impersonating even if it was on entry, while the token stays
            // cached.
            EndImpersonateStoredUser();
        }

        /// <summary>
        /// Convert a normal string to a SecureString
        /// </summary>
        /// <param name="str">The string that will be converted to a SecureString</param>
        /// <returns>A SecureString</returns>
        private static SecureString ConvertToSecureString(string str)
        {

            // Copies the string one character at a time into a new SecureString owned by the
            // caller. An empty string yields an empty SecureString, and null throws in the
            // foreach.
            SecureString secStr = new SecureString();
            foreach (char c in (str))
            {
                secStr.AppendChar(c);
            }

            return secStr;
        }

        /// <summary>
        /// Retrieves and decrypts SVC_user and SVC_password registrys from SVC section at LOCAL_MACHINE
        /// </summary>
        /// <returns>User and password data</returns>
        private static void DecryptData(out string pDomain, out string pPassword, out string pUser)
        {
            // Each value is read as a byte array, unprotected with LocalMachine scope, which ties
            // decryption to this machine rather than to one account, and decoded as UTF-16. On any
            // failure the exception is logged and not rethrown: outputs set before the failure
            // keep their values, and the rest stay empty.
            byte[] encryptedUser = null;
            byte[] encryptedDomain = null;
            byte[] encryptedPassword = null;
            pDomain = string.Empty;
            pPassword = string.Empty;
            pUser = string.Empty;

            try
            {
                // A missing key or value makes one of the following steps throw, which the catch
                // turns into empty outputs.
                RegistryKey localKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(svcPath, false);

                encryptedUser = (byte[])localKey.GetValue("SVC_User", RegistryValueKind.Binary);
                encryptedDomain = (byte[])localKey.GetValue("SVC_Domain", RegistryValueKind.Binary);
                encryptedPassword = (byte[])localKey.GetValue("SVC_Password", RegistryValueKind.Binary);

                pUser = Encoding.Unicode.GetString(ProtectedData.Unprotect(encryptedUser, s_aditionalEntropy, DataProtectionScope.LocalMachine));
                pDomain = Encoding.Unicode.GetString(ProtectedData.Unprotect(encryptedDomain, s_aditionalEntropy, DataProtectionScope.LocalMachine));
                pPassword = Encoding.Unicode.GetString(ProtectedData.Unprotect(encryptedPassword, s_aditionalEntropy, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                Log.LogHandler.Trace(string.Empty, "", ex.StackTrace, Log.LogHandler.LogImportance.High);
            }
        }

        /// <summary>
        /// Get the name of the current user
        /// </summary>
        /// <returns></returns>
        private static System.String GetCurrentUser()
        {
            return WindowsIdentity.GetCurrent().Name;
        }


        /// <summary>
        /// Get the path configuration by family
        /// </summary>
        /// <param name="strFamily">Family</param>
        /// <returns>Family key path</returns>
        private static string GetInstanceConfigurationFile(string strFamily, string KeyReg)
        {
            // KeyReg is appended directly, so it must start with a backslash: \WindowsService300
            // gives SOFTWARE\Ixriren\WindowsService300. A missing key throws
            // NullReferenceException on the next line.
            RegistryKey keyReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(svcPath + KeyReg);

            // Net Server Configuration
            string strValue = (string)keyReg.GetValue("PathSetupN");

            // Figures out the mono domain configuration (standalone domain configuration)
            if (strValue == null)
            {
                // Values are tried in the fixed order PathSetupN, PathSetupPosto, PathSetupRede,
                // PathSetupMonoPosto, and the first one present wins.
                strValue = (string)keyReg.GetValue("PathSetupPosto");
            }
            if (strValue == null)
            {
                strValue = (string)keyReg.GetValue("PathSetupRede");
            }
            if (strValue == null)
            {
                strValue = (string)keyReg.GetValue("PathSetupMonoPosto");
            }

            // Null when none of the four values exists.
            return strValue;
        }

        #endregion
    }
}
