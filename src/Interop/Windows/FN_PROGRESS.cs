/*
 * Managed signature for the Windows FN_PROGRESS callback; SecuritySet marshals as a 4-byte BOOL.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public delegate void FN_PROGRESS([MarshalAs(UnmanagedType.LPWStr)] string pObjectName, uint Status, IntPtr pInvokeSetting, IntPtr Args, [MarshalAs(UnmanagedType.Bool)] bool SecuritySet);
}
