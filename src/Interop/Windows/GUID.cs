/*
 * Native GUID layout for interop. Data4 marshals inline as exactly eight bytes, making the struct
 * 16 bytes.
 */
using System.Runtime.InteropServices;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct GUID 
    { 
        public uint Data1; 
        public ushort Data2; 
        public ushort Data3; 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;
    }
}
