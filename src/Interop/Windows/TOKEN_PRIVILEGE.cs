using System.Runtime.InteropServices;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    /// <summary>
    /// TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TOKEN_PRIVILEGE
    {
        public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        public static readonly int Size = Marshal.SizeOf(typeof(TOKEN_PRIVILEGE));

        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;

        /// <summary>
        /// Holds the privilege (SeDebugPrivilege, ...) enabled or disabled; holds none when the name is unknown.
        /// </summary>
        public void Set(string privilege, bool enable)
        {
            if (!AdvApi32.LookupPrivilegeValue(null, privilege, out Luid))
            {
                PrivilegeCount = 0;
                return;
            }
            PrivilegeCount = 1;
            Attributes = enable ? SE_PRIVILEGE_ENABLED : 0;
        }
    }
}
