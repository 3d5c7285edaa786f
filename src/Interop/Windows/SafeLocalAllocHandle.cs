using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    /// <summary>
    /// Memory from LocalAlloc (Marshal.AllocHGlobal is LocalAlloc and FreeHGlobal is LocalFree on Windows).
    /// </summary>
    public sealed class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeLocalAllocHandle() : base(true)
        {
        }

        public SafeLocalAllocHandle(int size) : base(true)
        {
            SetHandle(Marshal.AllocHGlobal(size));
        }

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
