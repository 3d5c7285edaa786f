/*
 * Extension methods for Windows access tokens and security identifiers. QueryUserLoggedOnToken
 * first tries the current process token. Failing that, it polls terminal sessions for the first
 * active one for up to 300 seconds, queries that session's user token, and accepts it only if
 * GetSid reads back the requested SID. GetSid reads the token's TokenUser data and converts it
 * through its string form. The remaining helpers duplicate tokens, test for administrator
 * membership and validity, and enable a privilege. Several of them log exceptions and return false
 * instead of throwing, and the static UseProcessToken switch changes how QueryUserLoggedOnToken
 * behaves for every caller.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using EvteTo.Hub.SfdAgent.Diagnostics;
using EvteTo.Hub.SfdAgent.Interop.Windows;

namespace EvteTo.Hub.SfdAgent.Security
{
    public static class WindowsIdentityExtensions
    {
        /// <summary>
        /// `UseProcessToken` is meant for debugging purpose to short-circuit user process search.
        /// </summary>
        public static bool UseProcessToken { get; set; } = false;

        /// <summary>
        /// On success the caller owns the returned handle and must dispose it; on every failure
        /// path the out handle ends up null.
        /// </summary>
        public static bool QueryUserLoggedOnToken(this SecurityIdentifier sid, out SafeAccessTokenHandle tokenHandle)
        {
            try
            {
                SecurityIdentifier userSid = null;
                tokenHandle = null;

                // When UseProcessToken is set, the process token is returned without any SID
                // comparison, whichever SID was asked for.
                using (var wi = System.Security.Principal.WindowsIdentity.GetCurrent(TokenAccessLevels.AllAccess))
                    if (sid == wi.User || UseProcessToken)
                    {
                        if (WindowsIdentity.GetProcessToken(TokenAccessLevels.AllAccess, out tokenHandle))
                            if (UseProcessToken || GetSid(tokenHandle, out userSid) && userSid == sid)
                                return true;
                        // A process token that failed the check is released before the session
                        // search reassigns tokenHandle.
                        tokenHandle?.Dispose();
                    }

                DateTime startTime = DateTime.Now;
                bool found = false;
                uint sessionId = 0;

                Logger.TraceSource.Information("Start looking for an active user session.");
                // Polls every 500 ms and takes only the first active session found, which may
                // belong to a different user than the requested SID. In that case the comparison
                // further down returns false.
                while (true)
                {
                    foreach (var s in WtsApi32.GetSessions())
                        // find the first state active session.
                        if (s.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            found = true;
                            sessionId = s.SessionId;
                            break;
                        }

                    double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
                    if (found)
                    {
                        Logger.TraceSource.Information($"Got an active user session with {sessionId} after {elapsedSeconds} seconds.");
                        break;
                    }

                    // After roughly 600 polls of 0.5 seconds the wait gives up; the thrown
                    // exception is caught below, logged, and turned into a false result.
                    if (elapsedSeconds > 300)
                        throw new Exception($"Timed out, waited for {elapsedSeconds} seconds to get an active session.");

                    Logger.TraceSource.Information("Will retry query for logged in user in .5 seconds.");
                    Task.Delay(500).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // WTSQueryUserToken requires LocalSystem privilege.
                // It will fail with A required privilege is not held by the client, error code 1314.
                if (!WtsApi32.QueryUserToken(sessionId, out tokenHandle))
                    throw new Exception($"QueryUserToken failed for sessionId {sessionId}.");

                // The session token is kept only if its user matches; otherwise it is disposed and
                // the method falls through to return false.
                if (GetSid(tokenHandle, out userSid) && userSid == sid)
                    return true;
                tokenHandle.Dispose();
            }
            catch (Exception e)
            {
                Logger.TraceSource.Error(e);
            }

            // Also covers the case where a mismatched token was disposed above, so callers never
            // receive a closed handle.
            tokenHandle = null;
            return false;
        }

        /// <summary>
        /// Returns false with a null SID if the token information cannot be read or converted; any
        /// exception is logged rather than thrown.
        /// </summary>
        public static bool GetSid(this SafeAccessTokenHandle accessToken, out SecurityIdentifier userSid)
        {
            try
            {
                // The string conversion runs inside the using block, so the buffer behind
                // tokenUser stays allocated while its SID is read.
                if (AdvApi32.GetTokenInformation<TOKEN_USER>(
                    accessToken,
                    TOKEN_INFORMATION_CLASS.TokenUser,
                    out SafeLocalAllocHandle tokenUserHandle,
                    out TOKEN_USER tokenUser))
                    using (tokenUserHandle)
                        if (AdvApi32.ConvertSidToStringSid(tokenUser.User.Sid, out string sidStr))
                            return Sids.GetSid(sidStr, out userSid);
                userSid = null;
                return false;
            }
            catch (Exception e)
            {
                Logger.TraceSource.Error(e);
                userSid = null;
                return false;
            }
        }

        /// <summary>
        /// Makes a second handle to the same token within the current process with the same access
        /// rights. The new SafeAccessTokenHandle has to be disposed independently of the original.
        /// </summary>
        public static bool Duplicate(this SafeAccessTokenHandle handle, out SafeAccessTokenHandle duplicateHandle)
        {
            IntPtr currentProcess = Process.GetCurrentProcess().Handle;
            if (Kernel32.DuplicateHandle(
                currentProcess,
                handle,
                currentProcess,
                out IntPtr targetHandle,
                0,
                false,
                (uint)DuplicateOptions.DUPLICATE_SAME_ACCESS))
            {
                duplicateHandle = new SafeAccessTokenHandle(targetHandle);
                return true;
            }
            duplicateHandle = null;
            return false;
        }

        public static bool IsAdministrator(this SafeAccessTokenHandle tokenHandle)
        {
            try
            {
                // The temporary identity is disposed once the check finishes; any failure, such as
                // an invalid handle, yields false.
                using (var wi = new System.Security.Principal.WindowsIdentity(tokenHandle.DangerousGetHandle()))
                    return IsAdministrator(wi);
            }
            catch (Exception e)
            {
                Logger.TraceSource.Error(e);
                return false;
            }
        }

        public static bool IsAdministrator(this System.Security.Principal.WindowsIdentity identity)
        {
            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Uses a substring test: any claim whose value contains the Administrators SID
                // string counts as a match.
                return principal.UserClaims
                    .Any(x => x.Value.Contains(Sids.Administrators.Value));
            }
            catch (Exception e)
            {
                Logger.TraceSource.Error(e);
                return false;
            }
        }

        /// <summary>
        /// A null handle counts as invalid, so callers need no separate null check.
        /// </summary>
        public static bool IsInValidOrClosed(this SafeAccessTokenHandle tokenHandle)
        {
            if (tokenHandle == null)
                return true;
            return tokenHandle.IsClosed || tokenHandle.IsInvalid;
        }

        public static bool EnablePrivilege(this SafeAccessTokenHandle tokenHandle, string privilege)
        {
            var newPrivilege = default(TOKEN_PRIVILEGE);
            newPrivilege.Set(privilege, true);
            // Succeeds only when the adjust call succeeds and every requested privilege was
            // actually assigned.
            return EnableDisablePrivileges(tokenHandle, newPrivilege, out bool notAllAssigned) && !notAllAssigned;
        }

        private static bool EnableDisablePrivileges(SafeAccessTokenHandle tokenHandle, TOKEN_PRIVILEGE newPrivilege, out bool notAllAssigned)
        {
            // Starts pessimistic, so the failed-call path below returns false with notAllAssigned
            // left true.
            notAllAssigned = true;
            // An empty privilege set counts as success with nothing left unassigned.
            if (newPrivilege.PrivilegeCount <= 0)
            {
                notAllAssigned = false;
                return true;
            }

            // AdjustTokenPrivileges can report success while assigning nothing. The last Win32
            // error is therefore read straight after the call to detect ERROR_NOT_ALL_ASSIGNED.
            if (AdvApi32.AdjustTokenPrivileges(
                tokenHandle,
                false,
                newPrivilege,
                TOKEN_PRIVILEGE.Size,
                IntPtr.Zero,
                IntPtr.Zero))
                notAllAssigned = System.Runtime.InteropServices.Marshal.GetLastWin32Error() == Kernel32.ERROR_NOT_ALL_ASSIGNED;
            else
                return false;

            return true;
        }
    }
}
