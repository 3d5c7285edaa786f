/*
 * Lists Terminal Services sessions on the local machine and gets a session user's token. Failures
 * are logged with their Win32 error and come back as an empty list, or as false with a null
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using EvteTo.Hub.SfdAgent.Diagnostics;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public static class WtsApi32
    {
        /// <summary>
        /// A zero server handle means the local machine.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSQueryUserToken(uint SessionId, out SafeAccessTokenHandle phToken);

        /// <summary>
        /// The sessions on this machine; none when they can't be listed.
        /// </summary>
        public static IList<WTS_SESSION_INFO> GetSessions()
        {
            var sessions = new List<WTS_SESSION_INFO>();
            // Reserved must be 0 and Version must be 1 for this call.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out IntPtr sessionInfo, out int count))
            {
                Logger.TraceSource.Error("WTSEnumerateSessions failed: " + Marshal.GetLastWin32Error());
                return sessions;
            }
            try
            {
                // Entries sit back to back at the managed struct size, e.g. 24 bytes on 64-bit (4
                // for SessionId, 4 padding, 8 for the name pointer, 4 for State, 4 padding), so
                // entry i starts at sessionInfo + 24 * i.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    sessions.Add((WTS_SESSION_INFO)Marshal.PtrToStructure(sessionInfo + i * size, typeof(WTS_SESSION_INFO)));
                }
            }
            finally
            {
                // The names were already copied into managed strings, so the native array can be
                // freed here, even if marshaling threw.
                WTSFreeMemory(sessionInfo);
            }
            return sessions;
        }

        public static bool QueryUserToken(uint sessionId, out SafeAccessTokenHandle tokenHandle)
        {
            if (WTSQueryUserToken(sessionId, out tokenHandle))
            {
                return true;
            }
            Logger.TraceSource.Error("WTSQueryUserToken failed: " + Marshal.GetLastWin32Error());
            tokenHandle.Dispose();
            tokenHandle = null;
            return false;
        }
    }
}
