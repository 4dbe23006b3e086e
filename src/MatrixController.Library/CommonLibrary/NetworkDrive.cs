/*
 * Wraps the Win32 WNetAddConnection2A and WNetCancelConnection2A calls. A caller sets LocalDrive,
 * ShareName and the option flags on an instance, then calls MapDrive or UnMapDrive. Both methods
 * build their native arguments from those properties at call time and turn any non-zero return
 * code into a Win32Exception carrying that error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MatrixController.Library.CommonLibrary
{
    /// <summary>
    /// Maps and unmaps a network share to a local drive through the Windows networking API (mpr.dll)
    /// </summary>
    public class NetworkDrive
    {
        #region API
        /// <summary>
        /// Field order must match the native NETRESOURCE layout because the struct is marshalled by
        /// position; its strings go out as ANSI, matching the A-suffixed entry points.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2A(ref NETRESOURCE pstNetRes, string psPassword, string psUsername, int piFlags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2A(string psName, int piFlags, int pfForce);

        private const int RESOURCETYPE_DISK = 0x1;
        private const int CONNECT_UPDATE_PROFILE = 0x1;
        private const int CONNECT_CMD_SAVECRED = 0x1000;
        #endregion

        #region Properties
        public string LocalDrive { get; set; }
        public string ShareName { get; set; }
        public bool Persistent { get; set; }
        public bool SaveCredentials { get; set; }
        public bool Force { get; set; }
        #endregion

        #region Methods
        public void MapDrive(string username, string password)
        {
            NETRESOURCE netResource = new NETRESOURCE();
            netResource.dwType = RESOURCETYPE_DISK;
            netResource.lpLocalName = LocalDrive;
            netResource.lpRemoteName = ShareName;

            // Flags combine bitwise; with both Persistent and SaveCredentials set the value is 0x1
            // | 0x1000 = 0x1001.
            int flags = 0;
            if (Persistent) flags |= CONNECT_UPDATE_PROFILE;
            if (SaveCredentials) flags |= CONNECT_CMD_SAVECRED;

            int result = WNetAddConnection2A(ref netResource, password, username, flags);
            if (result != 0)
                throw new Win32Exception(result);
        }

        public void UnMapDrive()
        {
            // Persistent is reused so that a persistent mapping is also removed from the user
            // profile; Force passes 1 so the connection is dropped even with open files or jobs on
            // it.
            int result = WNetCancelConnection2A(LocalDrive, Persistent ? CONNECT_UPDATE_PROFILE : 0, Force ? 1 : 0);
            if (result != 0)
                throw new Win32Exception(result);
        }
        #endregion
    }
}
