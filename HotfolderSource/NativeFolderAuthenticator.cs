/*
 * Connects to and disconnects from a Windows network share through the Mpr.dll functions
 * WNetUseConnection and WNetCancelConnection2, and turns their failure codes into Win32Exception.
 * ConnectToRemote treats both connectOk and connectionAlreadyOpen as success, so repeated
 * connections to the same share do not fail.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace HotfolderSource
{
    public class NativeFolderAuthenticator : IRemoteFolderAuthenticator
    {
        #region P/Invoke
        /// <summary>
        /// Mirrors the native NETRESOURCE structure field by field in sequential layout; because it
        /// is a class, it is marshaled by reference, which matches the pointer the native function
        /// takes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public int dwScope = 0;
            public int dwType;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string lpLocalName = "";
            public string lpRemoteName = "";
            public string lpComment = "";
            public string lpProvider = "";
        }

        private const int resourceTypeDisk = 0x00000001;
        private const int connectUpdateProfile = 0x00000001;
        private const int connectOk = 0;
        private const int connectionAlreadyOpen = 0x000004C3;
        private const int directoryNotFound = 0x00000037;
        private const string directoryNotFoundMessage = "Directory was not found, please create it manually";

        [DllImport("Mpr.dll")]
        private static extern int WNetUseConnection(
            IntPtr hwndOwner,
            NetResource lpNetResource,
            string lpPassword,
            string lpUserID,
            int dwFlags,
            string lpAccessName,
            string lpBufferSize,
            string lpResult
            );

        [DllImport("Mpr.dll")]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);
        #endregion

        public void ConnectToRemote(string remoteUnc, string username, string password)
        {
            var netResource = new NetResource
            {
                dwType = resourceTypeDisk,
                lpRemoteName = remoteUnc
            };

            // Passes no owner window and no access-name buffers, and uses flags of 0, so the
            // connection is not remembered in the user profile.
            var result = WNetUseConnection(IntPtr.Zero, netResource, password, username, 0, null, null, null);
            // directoryNotFound gets a readable message instead of the system text; any other code
            // that is not a success becomes a Win32Exception carrying the system message for that
            // code.
            if (result == directoryNotFound)
                throw new Win32Exception(directoryNotFoundMessage);
            
            if (result != connectOk && result != connectionAlreadyOpen)
                throw new Win32Exception(result);
        }
        public void DisconnectRemote(string remoteUnc)
        {
            // connectUpdateProfile also removes a remembered connection from the profile, and
            // fForce false makes the call fail rather than close files that are still open.
            var result = WNetCancelConnection2(remoteUnc, connectUpdateProfile, false);
            if (result != connectOk)
                throw new Win32Exception(result);
        }
    }
}
