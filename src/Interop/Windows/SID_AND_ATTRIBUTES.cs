/*
 * Sequential layout mirroring Windows SID_AND_ATTRIBUTES: a SID pointer and its attribute bits.
 */
using System;
using System.Runtime.InteropServices;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }
}
