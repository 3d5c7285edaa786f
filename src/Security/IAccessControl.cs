/*
 * Declares how registry security is built for the agent's keys and how a key tree is made to
 * inherit from its parent again.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace EvteTo.Hub.SfdAgent.Security
{
    public interface IAccessControl
    {
        bool GetRegistrySecurity(SecurityIdentifier user, bool adminACL, out RegistrySecurity registrySecurity);
        bool GetRegistrySecurity(bool adminACL, out RegistrySecurity registrySecurity);
        bool ResetRegistrySecurity(string path, bool keepExplicit);
    }
}
