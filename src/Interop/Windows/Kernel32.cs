/*
 * Provides kernel32 interop: DuplicateHandle for token handles and Win32 error 1300, which
 * AdjustTokenPrivileges reports through the last error while still returning true when a requested
 * privilege is not held.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public static class Kernel32
    {
        public const int ERROR_NOT_ALL_ASSIGNED = 1300;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateHandle(IntPtr hSourceProcessHandle, SafeAccessTokenHandle hSourceHandle, IntPtr hTargetProcessHandle,
            out IntPtr lpTargetHandle, uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwOptions);
    }
}
