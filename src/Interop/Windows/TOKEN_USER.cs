/*
 * Holds the fixed part of TokenUser information; the Sid pointer refers into the returned buffer.
 */
using System.Runtime.InteropServices;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_USER
    {
        public SID_AND_ATTRIBUTES User;
    }
}
