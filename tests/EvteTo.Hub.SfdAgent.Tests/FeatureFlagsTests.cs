/*
 * Tests FeatureFlags against the registry-backed state store from RegistryTest, whose Dispose
 * deletes the agent's HKLM keys after each test. The constructor builds SfdFlags and FeatureFlags
 * over one store, so a flag set through sfdFlags is what UpdateFeatureFlags reads. The tests cover
 * local flags that are unset, disabled or enabled, hub flags, how UpdateFeatureFlags derives its
 * results from hub and local flags, and GetSeqUrl, which returns the configured URL only while
 * something listens on it.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

using EvteTo.Hub.SfdAgent.Configuration;
using EvteTo.Hub.SfdAgent.Security;

namespace EvteTo.Hub.SfdAgent.Tests
{
    public class FeatureFlagsTests : RegistryTest
    {
        private readonly SfdFlags sfdFlags;
        private readonly FeatureFlags featureFlags;

        public FeatureFlagsTests()
        {
            // Both objects share stateStore, and the Settings passed to FeatureFlags wraps it too.
            sfdFlags = new SfdFlags(stateStore);
            featureFlags = new FeatureFlags(new Settings(stateStore), sfdFlags, new WindowsIdentity());
        }

        [Fact]
        public void FeatureFlagsAreSetReadAndCleared()
        {
            // A flag has three states: unset (neither enabled nor disabled), set false and set
            // true; clearing returns it to unset.
            Assert.False(featureFlags.IsFeatureEnabledOrDisabled("Feature.Test"));
            Assert.True(featureFlags.SetFeatureFlag("Feature.Test", false));
            Assert.True(featureFlags.IsFeatureEnabledOrDisabled("Feature.Test"));
            Assert.False(featureFlags.IsFeatureEnabled("Feature.Test"));
            Assert.True(featureFlags.SetFeatureFlag("Feature.Test"));
            Assert.True(featureFlags.IsFeatureEnabled("Feature.Test"));
            Assert.True(featureFlags.ClearFeatureFlag("Feature.Test"));
            Assert.False(featureFlags.IsFeatureEnabledOrDisabled("Feature.Test"));

            // SetSfxEnabled writes the same flag that reads back under the name Feature.Sfx.
            Assert.True(featureFlags.SetSfxEnabled(true));
            Assert.True(featureFlags.IsFeatureEnabled("Feature.Sfx"));
            Assert.True(featureFlags.IsSfxEnabled);
        }

        [Fact]
        public void HubFeatureFlagsAreSetAndRead()
        {
            Assert.False(featureFlags.IsHubFeatureFlagEnabled("TestHubFlag"));
            Assert.True(featureFlags.SetHubFeatureFlag("TestHubFlag", true));
            Assert.True(featureFlags.IsHubFeatureFlagEnabled("TestHubFlag"));
            Assert.True(featureFlags.SetHubFeatureFlag("TestHubFlag", false));
            Assert.False(featureFlags.IsHubFeatureFlagEnabled("TestHubFlag"));
        }

        [Fact]
        public void UpdateFeatureFlagsFollowsTheHubUnlessDisabledAndSetsRunDetectionJobsOnce()
        {
            // Cleared first so no local setting for Feature.RunDetectionJobs exists when
            // UpdateFeatureFlags runs.
            featureFlags.ClearFeatureFlag("Feature.RunDetectionJobs");
            featureFlags.SetHubFeatureFlag("SfdDeploymentStatus", true);
            featureFlags.UpdateFeatureFlags();
            Assert.True(featureFlags.IsHubV1NotificationsEnabled);
            Assert.True(featureFlags.IsRunDetectionJobsEnabled);

            // An explicit false local flag keeps RunDetectionJobs off, and the HubTestHost flag
            // keeps V1 notifications on even with the hub flag false.
            featureFlags.SetHubFeatureFlag("SfdDeploymentStatus", false);
            featureFlags.SetFeatureFlag("Feature.RunDetectionJobs", false);
            sfdFlags.SetFlag("HubTestHost");
            featureFlags.UpdateFeatureFlags();
            Assert.True(featureFlags.IsHubV1NotificationsEnabled);
            Assert.False(featureFlags.IsRunDetectionJobsEnabled);

            // Without HubTestHost and with the hub flag still false, notifications turn off.
            sfdFlags.ClearFlag("HubTestHost");
            featureFlags.UpdateFeatureFlags();
            Assert.False(featureFlags.IsHubV1NotificationsEnabled);

            // DisableHubAutoEnable overrides a true hub flag.
            featureFlags.SetHubFeatureFlag("SfdDeploymentStatus", true);
            sfdFlags.SetFlag("DisableHubAutoEnable");
            featureFlags.UpdateFeatureFlags();
            Assert.False(featureFlags.IsHubV1NotificationsEnabled);
        }

        [Fact]
        public void GetSeqUrlAnswersOnlyWhenSomethingListens()
        {
            Assert.Null(FeatureFlags.GetSeqUrl());

            // Port 0 lets the system pick a free loopback port, so the URL points at a live
            // listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANVAREN\Feature"))
            {
                key.SetValue("SeqServerUrl", url);
            }
            try
            {
                Assert.Equal(url, FeatureFlags.GetSeqUrl());
            }
            finally
            {
                listener.Stop();
            }
            // After Stop nothing listens, so the same configured URL now yields null.
            Assert.Null(FeatureFlags.GetSeqUrl());
        }
    }
}
