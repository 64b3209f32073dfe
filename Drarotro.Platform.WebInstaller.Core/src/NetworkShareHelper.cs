namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Static class with the methods for creating a NetworkShare.
    /// </summary>
    public static class NetworkShareHelper
    {
        /// <summary>
        /// Creates a NetworkShare.
        /// </summary>
        /// <param name="server">
        /// String that specifies the DNS or NetBIOS name of the remote 
        /// server on which the function is to execute. If this parameter 
        /// is NULL, the local computer is used.
        /// </param>
        ///  
        /// <param name="path">
        /// Path for the share on the machine. 
        /// e.g. c:\files"
        /// </param>
        ///  
        /// <param name="shareName">
        /// Full name for the share, which will use the following format:
        /// \\computer_name\path_name
        /// </param>
        ///  
        /// <param name="shareDesc">
        /// String that specifies a comment to be associated with 
        /// the share.
        /// </param>
        ///  
        /// <param name="admin">
        /// BoolName indicating whether share is remotly administreble.
        /// </param>
        ///  
        /// <returns>
        /// The result of the share creation.
        /// </returns>
        public static NetError CreateNetworkShare(
            string server,
            string path,
            string shareName,
            string shareDesc,
            bool admin)
        {
            // server must not be null, but an empty string is passed through unchanged, and
            // NetShareAdd treats an empty server as the local computer.
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            if (shareName == null)
            {
                throw new ArgumentNullException("shareName");
            }

            if (shareDesc == null)
            {
                throw new ArgumentNullException("shareDesc");
            }

            // Initialize the structure SHARE_INFO_502
            var si = default(NativeMethods.ShareInfo502);

            // ShareName
            si.shi502netname = shareName;

            // Type
            si.shi502type = (uint)NativeMethods.ShareType.Stypedisktree;

            // An admin share gets the special type and a trailing "$", so "Data" becomes "Data$".
            if (admin)
            {
                si.shi502type = (uint)NativeMethods.ShareType.Stypespecial;
                si.shi502netname = si.shi502netname + "$";
            }

            // Permissions (no limit)
            si.shi502permissions = 0;

            // Path
            si.shi502path = path;

            // Password
            si.shi502passwd = IntPtr.Zero;

            // Comment
            si.shi502remark = shareDesc;

            // Max Users (no limit)
            si.shi502maxuses = -1;

            // SecurityDescriptor (no SecurityDescriptor)
            si.shi502securitydescriptor = IntPtr.Zero;

            string serverName = server;
            // A bare server name gets a "\\" prefix, so "srv" becomes "\\srv". Names that already
            // start with a backslash are left as they are.
            if ((server.Length > 0) && (server[0] != '\\'))
            {
                serverName = @"\\" + server;
            }

            int error = 0;

            // Create a new SHARE_INFO_502 structure to be passed as a pointer
            int sinfoSz = Marshal.SizeOf(si);

            // Allocate the memory to copy the structure into.
            IntPtr shareInfoPtr = Marshal.AllocCoTaskMem(sinfoSz);

            // Since we need a pointer to this memory, use the StructureToPtr method to copy our structure into the space we just allocated.
            Marshal.StructureToPtr(si, shareInfoPtr, false);

            // Call NetShareAdd, which will return a 0 (zero) if successful.
            error = new Win32Api().NetShareAdd(serverName, 502, shareInfoPtr, IntPtr.Zero);

            // Free the pointer to our structure.
            Marshal.FreeCoTaskMem(shareInfoPtr);

            // Codes not declared in NetError are still returned as their numeric value.
            return (NetworkShareHelper.NetError)error;
        }

        /// <summary>
        /// Enumerator for the API calls related to network shares.
        /// <para>
        /// Implementation based on Win32Api Messages
        /// </para>
        /// </summary>
        public enum NetError : int
        {
            /// <summary>
            /// Operation completed successfully - NERR_Success
            /// </summary>
            Success = 0,

            /// <summary>
            /// NetError - NERR_BASE
            /// </summary>
            NetErrorBase = 2100,

            /// <summary>
            /// Invalid device name - NERR_UnknownDevDir
            /// </summary>
            NetUnknownDevDir = 2116,

            /// <summary>
            /// Sharename already exists - NERR_DuplicateShare
            /// </summary>
            NetDuplicateShare = 2118,

            /// <summary>
            /// buffer too small - NERR_BufTooSmall
            /// </summary>
            NetBufferTooSmall = 2123,
        }
    }
}
