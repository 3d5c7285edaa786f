/*
 * Builds registry security descriptors for the agent's keys and restores inheritance on existing
 * HKLM keys. GetRegistrySecurity only fills a RegistrySecurity object in memory and reports
 * failure as false with a null result; it takes effect once a caller applies it, for example
 * through RegistryCopyTree. ResetRegistrySecurity changes live keys, working through a whole
 * subtree one key at a time.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using EvteTo.Hub.SfdAgent.Diagnostics;

namespace EvteTo.Hub.SfdAgent.Security
{
    /// <summary>
    /// The ACLs of the agent's database in HKLM.
    /// </summary>
    public class AccessControl : IAccessControl
    {
        /// <summary>
        /// Protected from the parent: LocalSystem and Administrators full control, the user (when given)
        /// read access for an admin ACL and full control otherwise, all inherited by subkeys.
        /// </summary>
        public bool GetRegistrySecurity(SecurityIdentifier user, bool adminACL, out RegistrySecurity registrySecurity)
        {
            try
            {
                registrySecurity = new RegistrySecurity();
                // Protects the ACL from the parent and keeps no inherited entries, so only the
                // rules added below apply.
                registrySecurity.SetAccessRuleProtection(true, false);
                registrySecurity.AddAccessRule(FullControl(Sids.LocalSystem));
                registrySecurity.AddAccessRule(FullControl(Sids.Administrators));
                if (user != null)
                {
                    // ReadKey lets the user read values and enumerate subkeys but not change them.
                    registrySecurity.AddAccessRule(adminACL
                        ? new RegistryAccessRule(user, RegistryRights.ReadKey, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow)
                        : FullControl(user));
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                registrySecurity = null;
                return false;
            }
        }

        public bool GetRegistrySecurity(bool adminACL, out RegistrySecurity registrySecurity)
        {
            return GetRegistrySecurity(null, adminACL, out registrySecurity);
        }

        /// <summary>
        /// Makes HKLM\path and its subkeys inherit from their parent again, keeping explicit entries only when asked.
        /// </summary>
        public bool ResetRegistrySecurity(string path, bool keepExplicit)
        {
            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (var key = localMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadKey | RegistryRights.ChangePermissions))
                {
                    if (key == null)
                    {
                        Logger.TraceSource.Warning("Key not found: " + path);
                        return false;
                    }
                    RegistrySecurity security = key.GetAccessControl();
                    // Turns inheritance from the parent back on for this key.
                    security.SetAccessRuleProtection(false, false);
                    if (!keepExplicit)
                    {
                        // Only explicit rules are listed, so removing them leaves the key's
                        // inherited entries alone.
                        foreach (RegistryAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                        {
                            security.RemoveAccessRuleSpecific(rule);
                        }
                    }
                    key.SetAccessControl(security);
                    bool result = true;
                    foreach (string name in key.GetSubKeyNames())
                    {
                        // The &= makes any failing subkey turn the result false while its siblings
                        // are still processed; e.g. path A\B\ and subkey C give A\B\C. Each level
                        // catches its own exceptions, so one bad subtree doesn't stop the rest.
                        result &= ResetRegistrySecurity(path.TrimEnd('\\') + "\\" + name, keepExplicit);
                    }
                    return result;
                }
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                return false;
            }
        }

        private static RegistryAccessRule FullControl(SecurityIdentifier sid)
        {
            // ContainerInherit with no propagation limits carries the rule to every subkey below.
            return new RegistryAccessRule(sid, RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
        }
    }
}
