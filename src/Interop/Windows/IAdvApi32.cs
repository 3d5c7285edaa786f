/*
 * Wraps one native registry call that copies a key tree into a named destination key with the
 * given security.
 */
using System.Security.AccessControl;

using Microsoft.Win32;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public interface IAdvApi32
    {
        bool RegistryCopyTree(RegistryKey source, RegistryKey destination, string destinationKeyName, RegistrySecurity registrySecurity);
    }
}
