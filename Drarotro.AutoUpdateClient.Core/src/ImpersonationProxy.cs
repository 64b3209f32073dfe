using System.Security.Principal;

namespace Drarotro.AutoUpdateClient.Core
{
    /// <summary>
    /// Class for Impersonation proxy 
    /// </summary>
    public static class ImpersonationProxy
    {
        /// <summary>
        /// Access and write to field
        /// </summary>
        public static bool impersonationActive
        {
            // Reports active whenever impersonation is disabled, so callers waiting on an active
            // context proceed without one.
            get
            {
                if (ServiceWorkingThread.UseImpersonation == false)
                    return true;
                return Drarotro.Hesiod.Core.Impersonation.Impersonation.impersonationActive;
            }
            set
            {
                Drarotro.Hesiod.Core.Impersonation.Impersonation.impersonationActive = value;
            }
        }
        /// <summary>
        /// Impersonate
        /// </summary>
        public static void BeginImpersonateStoredUser()
        {
            // All the operations below do nothing when impersonation is disabled.
            if (ServiceWorkingThread.UseImpersonation == true)
                Drarotro.Hesiod.Core.Impersonation.Impersonation.BeginImpersonateStoredUser();
        }

        /// <summary>
        ///  Destroy Impersonation context
        /// </summary>
        public static void DestroyImpersonationContext()
        {
            if (ServiceWorkingThread.UseImpersonation == true)
                Drarotro.Hesiod.Core.Impersonation.Impersonation.DestroyImpersonationContext();
        }

        /// <summary>
        /// Revert to Local context
        /// </summary>
        public static void EndImpersonateStoredUser()
        {
            if (ServiceWorkingThread.UseImpersonation == true)
                Drarotro.Hesiod.Core.Impersonation.Impersonation.EndImpersonateStoredUser();
        }

        /// <summary>
        /// Retrieve context pairs for current or impersonated identity
        /// </summary>
        /// <param name="Current"></param>
        /// <param name="Impersonated"></param>
        public static void GetCurrentAndImpersonatedToken(out IdentityReference Current, out IdentityReference Impersonated)
        {
            // Both outputs are the current thread identity; if impersonation has begun, that is
            // already the impersonated user, so the pair is always identical.
            SecurityIdentifier currentUserSid = WindowsIdentity.GetCurrent().User;
            Current = currentUserSid.Translate(typeof(NTAccount));
            Impersonated = Current;
        }
        /// <summary>
        /// Grant Permissions To directory
        /// </summary>
        /// <param name="identityReference"></param>
        /// <param name="Dir"></param>
        public static void GrantPermissionsToDirectory(IdentityReference identityReference, string Dir)
        {
            // With impersonation disabled no permissions are granted; the caller's own identity is
            // expected to have access already.
            if (ServiceWorkingThread.UseImpersonation == true)
                Drarotro.Hesiod.Core.Impersonation.Impersonation.GrantPermissionsToDirectory(identityReference, Dir);
        }
        /// <summary>
        /// Grant Permissions To file
        /// </summary>
        /// <param name="identityReference"></param>
        /// <param name="file"></param>
        public static void GrantPermissionsToFile(IdentityReference identityReference, string file)
        {
            if (ServiceWorkingThread.UseImpersonation == true)
                Drarotro.Hesiod.Core.Impersonation.Impersonation.GrantPermissionsToFile(identityReference, file);
        }

    }
}
