/*
 * Builds one StateStore from an AccessControl, an AdvApi32 and a WindowsIdentity, then hands that
 * same store to the settings, flag and policy wrappers, so all three share it. FeatureFlags in
 * turn reads through settings and sfdFlags. Results reach the console both through the trace
 * listener and through Console.WriteLine.
 */
using System;
using System.Diagnostics;

using EvteTo.Hub.SfdAgent.Common;
using EvteTo.Hub.SfdAgent.Configuration;
using EvteTo.Hub.SfdAgent.Diagnostics;
using EvteTo.Hub.SfdAgent.Interop.Windows;
using EvteTo.Hub.SfdAgent.Security;

namespace StateStoreExample
{
    /// <summary>
    /// Joins the library's classes the way the agent does, at its start.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Added before anything is built, so trace messages logged while the objects below are
            // made also reach the console.
            Logger.TraceSource.Listeners.Add(new ConsoleTraceListener());

            var stateStore = new StateStore(new AccessControl(), new AdvApi32(), new WindowsIdentity());
            var settings = new Settings(stateStore);
            var sfdFlags = new SfdFlags(stateStore);
            var sfdPolicies = new SfdPolicies(stateStore);
            var featureFlags = new FeatureFlags(settings, sfdFlags, new WindowsIdentity());

            featureFlags.UpdateFeatureFlags();
            Console.WriteLine("Sfx: " + featureFlags.IsSfxEnabled);
            Console.WriteLine("HubV1Notifications: " + featureFlags.IsHubV1NotificationsEnabled);
            Console.WriteLine("RunDetectionJobs: " + featureFlags.IsRunDetectionJobsEnabled);

            sfdFlags.SetFlag("ExampleFlag", updateTime: true);
            sfdFlags.GetFlag("ExampleFlag", out DateTime createdTime);
            Console.WriteLine("Flag ExampleFlag set at " + createdTime);

            // PolicyNames has no named members, so this value prints as 1.
            var policy = (SfdConstants.PolicyNames)1;
            sfdPolicies.SetPolicyValue(policy, 42);
            Console.WriteLine("Policy " + policy + ": " + sfdPolicies.GetPolicyValue<int>(policy));
        }
    }
}
