using System;
using Microsoft.Win32;
using Xunit;

using EvteTo.Hub.SfdAgent.Configuration;
using EvteTo.Hub.SfdAgent.Interop.Windows;
using EvteTo.Hub.SfdAgent.Security;

// The tests share the machine's HKLM.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvteTo.Hub.SfdAgent.Tests
{
    /// <summary>
    /// A StateStore joined as the agent joins it; each test removes the keys it made.
    /// </summary>
    public abstract class RegistryTest : IDisposable
    {
        /// <summary>
        /// Joined with the real access-control and AdvApi32 types, so these tests use the machine's
        /// registry.
        /// </summary>
        protected readonly StateStore stateStore = new StateStore(new AccessControl(), new AdvApi32(), new WindowsIdentity());

        public void Dispose()
        {
            // false: no exception when a test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\LanvaRenMDM", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LANVAREN", false);
        }
    }
}
