/*
 * Wraps advapi32 calls for process tokens, privileges and SIDs, plus a managed copy of a registry
 * tree. The static wrappers turn Win32 failures into a logged error code and a false result,
 * disposing and nulling any out handle. On success the caller owns what comes back, such as the
 * GetTokenInformation buffer, whose pointers stay valid only while it lives. RegistryCopyTree
 * creates the target key with the given security and then walks the source recursively through
 * CopyTree.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using EvteTo.Hub.SfdAgent.Diagnostics;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public class AdvApi32 : IAdvApi32
    {
        /// <summary>
        /// SetLastError = true on each import makes Marshal.GetLastWin32Error meaningful in the
        /// failure logs below.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, TokenAccessLevels DesiredAccess, out SafeAccessTokenHandle TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle TokenHandle, [MarshalAs(UnmanagedType.Bool)] bool DisableAllPrivileges,
            ref TOKEN_PRIVILEGE NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetTokenInformation(SafeAccessTokenHandle TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ConvertSidToStringSidW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ConvertSidToStringSid(IntPtr Sid, out SafeLocalAllocHandle StringSid);

        /// <summary>
        /// AdjustTokenPrivileges with NewState passed by reference, as Windows takes it.
        /// </summary>
        public static bool AdjustTokenPrivileges(SafeAccessTokenHandle tokenHandle, bool disableAllPrivileges, TOKEN_PRIVILEGE newState,
            int bufferLength, IntPtr previousState, IntPtr returnLength)
        {
            // Passes the local copy by reference, so Windows may write to it while the caller's
            // struct stays unchanged.
            return AdjustTokenPrivileges(tokenHandle, disableAllPrivileges, ref newState, bufferLength, previousState, returnLength);
        }

        /// <summary>
        /// Reads a token's information into a buffer that the caller frees; pointers in T point into it.
        /// </summary>
        public static bool GetTokenInformation<T>(SafeAccessTokenHandle tokenHandle, TOKEN_INFORMATION_CLASS informationClass,
            out SafeLocalAllocHandle buffer, out T information)
        {
            information = default(T);
            // The first call is a size probe with no buffer: it fails and reports the required
            // byte count in length.
            GetTokenInformation(tokenHandle, informationClass, IntPtr.Zero, 0, out int length);
            // Math.Max keeps a negative length from reaching AllocHGlobal; a zero length is then
            // rejected on the next line, which frees the buffer.
            buffer = new SafeLocalAllocHandle(Math.Max(length, 0));
            if (length <= 0 || !GetTokenInformation(tokenHandle, informationClass, buffer.DangerousGetHandle(), length, out length))
            {
                Logger.TraceSource.Error("GetTokenInformation(" + informationClass + ") failed: " + Marshal.GetLastWin32Error());
                buffer.Dispose();
                buffer = null;
                return false;
            }
            // Only the fixed part is copied; for TOKEN_USER the Sid field still points into
            // buffer, so the caller must keep buffer alive until it is done with that pointer.
            information = (T)Marshal.PtrToStructure(buffer.DangerousGetHandle(), typeof(T));
            return true;
        }

        public static bool ConvertSidToStringSid(IntPtr sid, out string sidString)
        {
            if (!ConvertSidToStringSid(sid, out SafeLocalAllocHandle buffer))
            {
                Logger.TraceSource.Error("ConvertSidToStringSid failed: " + Marshal.GetLastWin32Error());
                buffer.Dispose();
                sidString = null;
                return false;
            }
            // The string Windows allocated is freed when buffer is disposed, after PtrToStringUni
            // has copied it into a managed string.
            using (buffer)
            {
                sidString = Marshal.PtrToStringUni(buffer.DangerousGetHandle());
                return true;
            }
        }

        /// <summary>
        /// Creates destinationKeyName under destination with the given security and copies the source key's
        /// values, with their kinds, and subkeys into it.
        /// </summary>
        public bool RegistryCopyTree(RegistryKey source, RegistryKey destination, string destinationKeyName, RegistrySecurity registrySecurity)
        {
            try
            {
                // ReadWriteSubTree lets CopyTree create and write subkeys through target without
                // reopening them.
                using (var target = destination.CreateSubKey(destinationKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, registrySecurity))
                {
                    CopyTree(source, target);
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                return false;
            }
        }

        private static void CopyTree(RegistryKey source, RegistryKey target)
        {
            foreach (string name in source.GetValueNames())
            {
                // DoNotExpandEnvironmentNames plus the source kind keep an expandable string such
                // as %SystemRoot%\x stored as ExpandString text rather than as its expanded path.
                target.SetValue(name, source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), source.GetValueKind(name));
            }
            foreach (string name in source.GetSubKeyNames())
            {
                // Source children are opened read-only; target children get no explicit security,
                // only what their new parent passes on through inheritance.
                using (var sourceChild = source.OpenSubKey(name))
                using (var targetChild = target.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    CopyTree(sourceChild, targetChild);
                }
            }
        }
    }
}
