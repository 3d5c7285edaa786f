/*
 * Declares queries about the current process: its administrator role and its user SID.
 */
using System.Security.Principal;

namespace EvteTo.Hub.SfdAgent.Security
{
    public interface IWindowsIdentity
    {
        bool IsRunningAsAdministrator();
        bool GetCurrentProcessSid(out SecurityIdentifier sid);
    }
}
