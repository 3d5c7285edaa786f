/*
 * Holds one WTSEnumerateSessions entry; the Unicode CharSet marshals WinStationName from a
 * wide-string pointer.
 */
using System.Runtime.InteropServices;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public string WinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }
}
