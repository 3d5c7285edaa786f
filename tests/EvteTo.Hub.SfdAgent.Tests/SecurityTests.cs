/*
 * Checks the static StateStore helpers that choose an ACL user and a store name, the
 * RegistrySecurity built by AccessControl, and the IsInValidOrClosed extension. Unlike the
 * registry tests it does not derive from RegistryTest, so no keys are deleted after each test.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Xunit;

using EvteTo.Hub.SfdAgent.Configuration;
using EvteTo.Hub.SfdAgent.Security;

namespace EvteTo.Hub.SfdAgent.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void GetAclUserGivesInteractiveToSharedStoresAndTheirOwnSidToUserStores()
        {
            // Shared store names and the LocalSystem SID map to Interactive, a user SID maps to
            // itself, a malformed SID fails with a null sid, and Common gets no user.
            Assert.True(StateStore.GetAclUser("AppManifests", out SecurityIdentifier sid));
            Assert.Equal(Sids.Interactive, sid);
            Assert.True(StateStore.GetAclUser("S-1-5-18", out sid));
            Assert.Equal(Sids.Interactive, sid);
            Assert.True(StateStore.GetAclUser("S-1-5-21-1-2-3-1001", out sid));
            Assert.Equal("S-1-5-21-1-2-3-1001", sid.Value);
            Assert.False(StateStore.GetAclUser("S-not-a-sid", out sid));
            Assert.Null(sid);
            Assert.False(StateStore.GetAclUser("Common", out sid));
        }

        [Fact]
        public void GetStoreNameTakesTheFirstKeyUnderTheAgent()
        {
            // The name is the single key right under AppDeploymentAgent, even when the path goes
            // deeper; other paths and null give an empty string.
            Assert.Equal("Queue", StateStore.GetStoreName(@"Software\LanvaRenMDM\AppDeploymentAgent\Queue"));
            Assert.Equal("Queue", StateStore.GetStoreName(@"Software\LanvaRenMDM\AppDeploymentAgent\Queue\Item"));
            Assert.Equal(string.Empty, StateStore.GetStoreName(@"Software\Other\Queue"));
            Assert.Equal(string.Empty, StateStore.GetStoreName(null));
        }

        [Fact]
        public void RegistrySecurityGivesTheUserReadAccessOnlyInAnAdminAcl()
        {
            var user = new SecurityIdentifier("S-1-5-21-1-2-3-1001");
            Assert.True(new AccessControl().GetRegistrySecurity(user, adminACL: true, out RegistrySecurity adminSecurity));
            Assert.True(new AccessControl().GetRegistrySecurity(user, adminACL: false, out RegistrySecurity userSecurity));
            // A protected admin ACL takes no inherited rules; there the user may only read, while
            // Administrators and SYSTEM keep full control.
            Assert.True(adminSecurity.AreAccessRulesProtected);
            Assert.Equal(RegistryRights.ReadKey, RightsOf(adminSecurity, user));
            Assert.Equal(RegistryRights.FullControl, RightsOf(userSecurity, user));
            Assert.Equal(RegistryRights.FullControl, RightsOf(adminSecurity, Sids.Administrators));
            Assert.Equal(RegistryRights.FullControl, RightsOf(adminSecurity, new SecurityIdentifier(Sids.GetSystemSid())));
        }

        [Fact]
        public void IsInValidOrClosedOnNullAndClosedHandles()
        {
            // Called as an extension, the method receives a null receiver instead of throwing.
            Assert.True(((SafeAccessTokenHandle)null).IsInValidOrClosed());
            // The value 1 is neither 0 nor -1, so the handle counts as valid.
            var handle = new SafeAccessTokenHandle(new IntPtr(1));
            Assert.False(handle.IsInValidOrClosed());
            // Marking it invalid also keeps the fake value from ever reaching ReleaseHandle.
            handle.SetHandleAsInvalid();
            Assert.True(handle.IsInValidOrClosed());
        }

        /// <summary>
        /// Single requires exactly one explicit rule for the SID; inherited rules are left out.
        /// </summary>
        private static RegistryRights RightsOf(RegistrySecurity security, SecurityIdentifier sid)
        {
            return security.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<RegistryAccessRule>()
                .Single(rule => rule.IdentityReference.Equals(sid)).RegistryRights;
        }
    }
}
