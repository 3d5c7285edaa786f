/*
 * Answers questions about the current process's identity: whether it holds the Administrators role
 * and which user SID its token carries. GetProcessToken opens the process token and hands
 * ownership to the caller on success, returning false with a null handle on any failure.
 * GetCurrentProcessSid builds on it with query access and releases the token when done.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using EvteTo.Hub.SfdAgent.Diagnostics;
using EvteTo.Hub.SfdAgent.Interop.Windows;

namespace EvteTo.Hub.SfdAgent.Security
{
    public class WindowsIdentity : IWindowsIdentity
    {
        public static bool GetProcessToken(TokenAccessLevels desiredAccess, out SafeAccessTokenHandle tokenHandle)
        {
            try
            {
                // The token handle opened here stays valid after the Process object is disposed.
                using (var process = Process.GetCurrentProcess())
                {
                    if (AdvApi32.OpenProcessToken(process.Handle, desiredAccess, out tokenHandle))
                    {
                        return true;
                    }
                }
                Logger.TraceSource.Error("OpenProcessToken failed: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                tokenHandle.Dispose();
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
            }
            tokenHandle = null;
            return false;
        }

        public bool IsRunningAsAdministrator()
        {
            try
            {
                // Fully qualified because this class has the same name, WindowsIdentity.
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    // Under UAC a non-elevated token has the Administrators group filtered out, so
                    // this is false until the process runs elevated.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                return false;
            }
        }

        public bool GetCurrentProcessSid(out SecurityIdentifier sid)
        {
            if (!GetProcessToken(TokenAccessLevels.Query, out SafeAccessTokenHandle tokenHandle))
            {
                sid = null;
                return false;
            }
            using (tokenHandle)
            {
                return tokenHandle.GetSid(out sid);
            }
        }
    }
}
