/*
 * Provides well-known SIDs and helpers that parse a SID string and test for LocalSystem.
 */
using System;
using System.Security.Principal;

namespace EvteTo.Hub.SfdAgent.Security
{
    public static class Sids
    {
        public static readonly SecurityIdentifier Interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
        public static readonly SecurityIdentifier Administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        public static readonly SecurityIdentifier LocalSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        public static string GetSystemSid() => LocalSystem.Value;

        /// <summary>
        /// Malformed strings, and null too, since ArgumentNullException derives from
        /// ArgumentException, come back as false with a null sid; "S-1-5-18" parses.
        /// </summary>
        public static bool GetSid(string sidString, out SecurityIdentifier sid)
        {
            try
            {
                sid = new SecurityIdentifier(sidString);
                return true;
            }
            catch (ArgumentException)
            {
                sid = null;
                return false;
            }
        }

        /// <summary>
        /// Needs a non-null sid; called on null it throws NullReferenceException.
        /// </summary>
        public static bool IsSystemSid(this SecurityIdentifier sid) => sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
    }
}
