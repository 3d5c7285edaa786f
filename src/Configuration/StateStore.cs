/*
 * Keeps the agent's state as registry keys under a fixed base key beneath Software: named stores
 * sit under the agent key, records under stores, and values in both. Every opener goes through
 * Open, which returns a record only when its key exists. For writable access, Open first builds a
 * RegistrySecurity from the ACL user tied to the store's name. The flag, policy and common-value
 * helpers each open one store, run a single operation through UseRecord, and dispose the record.
 * SanitizeRegistryPermissions resets the ACLs on the base and agent keys and re-grants access per
 * store. When the static firstRun field is set, the next writable Open runs that sanitize before
 * anything else.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

using EvteTo.Hub.SfdAgent.Common;
using EvteTo.Hub.SfdAgent.Diagnostics;
using EvteTo.Hub.SfdAgent.Interop.Windows;
using EvteTo.Hub.SfdAgent.Security;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public class StateStore : IStateStore
    {
        /// <summary>
        /// Names of the stores under the agent key that the value helpers below read and write.
        /// </summary>
        private const string CommonStore = "Common";
        private const string FlagsStore = "Flags";
        private const string PoliciesStore = "Policies";
        /// <summary>
        /// Static, so all instances share it. Open clears it only after a successful sanitize, so a
        /// failed sanitize leaves it set and the next writable open tries again.
        /// </summary>
        private static bool firstRun;
        private readonly IAccessControl accessControl;
        private readonly IAdvApi32 advApi32;
        private readonly IWindowsIdentity windowsIdentity;

        public StateStore(IAccessControl accessControl, IAdvApi32 advApi32, IWindowsIdentity windowsIdentity)
        {
            this.accessControl = accessControl;
            this.advApi32 = advApi32;
            this.windowsIdentity = windowsIdentity;
        }

        /// <summary>
        /// A store that cannot be opened counts as already deleted, so this returns true for a
        /// missing store.
        /// </summary>
        public bool DeleteStore(string store)
        {
            return !OpenStore(store, readOnly: false, create: false, out IStateRecord storeRecord) || storeRecord.Delete();
        }

        public bool DeleteRecord(string store, string recordName)
        {
            // A missing store also counts as success here; otherwise the result comes from the
            // store's own DeleteRecord.
            return !OpenStore(store, readOnly: false, create: false, out IStateRecord storeRecord) || storeRecord.DeleteRecord(recordName);
        }

        public bool OpenBaseRecord(bool readOnly, out IStateRecord record)
        {
            // Opens the base key itself, never creating it. On a writable open the store name
            // resolves to empty, so no ACL user is found and a null user goes to
            // GetRegistrySecurity.
            return Open("Software", "LanvaRenMDM", readOnly, create: false, out record);
        }

        public bool HasStore(string name)
        {
            // True only when the agent key opens read-only and holds a child with this name.
            return OpenRecord(out IStateRecord agentRecord) && agentRecord.HasRecord(name);
        }

        public bool OpenRecord(out IStateRecord record)
        {
            return Open("Software\\LanvaRenMDM\\", "AppDeploymentAgent", readOnly: true, create: false, out record);
        }

        public bool OpenStore(string name, bool readOnly, out IStateRecord record)
        {
            return Open("Software\\LanvaRenMDM\\AppDeploymentAgent\\", name, readOnly, create: false, out record);
        }

        public bool OpenOrCreateStore(string name, out IStateRecord record)
        {
            return Open("Software\\LanvaRenMDM\\AppDeploymentAgent\\", name, readOnly: false, create: true, out record);
        }

        public bool OpenStore(string name, bool readOnly, bool create, out IStateRecord record)
        {
            return Open("Software\\LanvaRenMDM\\AppDeploymentAgent\\", name, readOnly, create, out record);
        }

        public bool OpenOrCreateRecord(string name, string childRecordName, out IStateRecord record)
        {
            // name is the store and childRecordName a record inside it. The parent path has no
            // trailing backslash, so Open inserts one when it joins the two.
            return Open("Software\\LanvaRenMDM\\AppDeploymentAgent\\" + name, childRecordName, readOnly: false, create: true, out record);
        }

        public bool OpenRecord(string name, string childRecordName, bool readOnly, out IStateRecord record)
        {
            return Open("Software\\LanvaRenMDM\\AppDeploymentAgent\\" + name, childRecordName, readOnly, create: false, out record);
        }

        public bool OpenVolatileRecord(string name, string childRecordName, out IStateRecord record)
        {
            // Unlike the other openers, this skips firstRun, the ACL lookup and the Exists check.
            // It returns true whenever the constructor returns, with isVolatile set and create
            // false.
            record = new RegistryRecord(accessControl, advApi32, "Software\\LanvaRenMDM\\AppDeploymentAgent\\" + name, childRecordName, readOnly: false, create: false, null, isVolatile: true);
            return true;
        }

        public bool OpenRecord(string name, string childRecordName, bool readOnly, bool create, out IStateRecord record)
        {
            return Open("Software\\LanvaRenMDM\\AppDeploymentAgent\\" + name, childRecordName, readOnly, create, out record);
        }

        private bool Open(string parentPath, string name, bool readOnly, bool create, out IStateRecord record)
        {
            try
            {
                // Only writable opens pay for permission work; read-only opens carry no security
                // and never create a key.
                if (!readOnly)
                {
                    if (firstRun)
                    {
                        if (!SanitizeRegistryPermissions())
                        {
                            Logger.TraceSource.Error("SanitizeRegistryPermissions failed.");
                            record = null;
                            return false;
                        }
                        firstRun = false;
                    }
                    // Joins the parts with exactly one backslash. For example, parentPath
                    // "...AppDeploymentAgent\\Policies" and name "\\x" give
                    // "...AppDeploymentAgent\\Policies\\x".
                    string separator = parentPath.EndsWith("\\") ? string.Empty : "\\";
                    string storeName = parentPath + separator + name.TrimStart('\\');
                    // Finding no user is only logged. user then stays null and is still passed on,
                    // so stores such as Common, Flags or Policies get security built for a null
                    // user.
                    if (!GetAclUser(GetStoreName(storeName), out SecurityIdentifier user))
                    {
                        Logger.TraceSource.Information("No Acl Users: GetAclUser(" + storeName + ").");
                    }
                    if (!accessControl.GetRegistrySecurity(user, adminACL: true, out RegistrySecurity registrySecurity))
                    {
                        Logger.TraceSource.Error("Failed creating security attributes for user");
                        record = null;
                        return false;
                    }
                    record = new RegistryRecord(accessControl, advApi32, parentPath, name, readOnly: false, create, registrySecurity);
                }
                else
                {
                    record = new RegistryRecord(accessControl, advApi32, parentPath, name, readOnly: true, create: false, null);
                }
                // A record is returned only when its key exists. Both a missing key and an
                // exception fall through to null and false.
                if (record.Exists())
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
            }
            record = null;
            return false;
        }

        /// <summary>
        /// Ensures that the registry ACLs are corrected
        /// </summary>
        /// <returns>Whether the operations was carried out without errors</returns>
        public bool SanitizeRegistryPermissions()
        {
            try
            {
                if (!windowsIdentity.GetCurrentProcessSid(out SecurityIdentifier sid))
                {
                    Logger.TraceSource.Warning("Failed to determine process sid. Unable to sanitize registry permissions.");
                    return false;
                }
                // Both the System account and an elevated administrator pass; any other account
                // stops here before any ACL is touched.
                if (!sid.IsSystemSid() && !windowsIdentity.IsRunningAsAdministrator())
                {
                    Logger.TraceSource.Warning("User " + sid.Value + " is neither System nor Admin. Unable to sanitize registry permissions.");
                    return false;
                }
                Logger.TraceSource.Information("User is System or Admin, Sanitizing registry permissions.");
                // This admin-only ACL is used just to open or create the agent key for the walk
                // below.
                if (!accessControl.GetRegistrySecurity(adminACL: true, out RegistrySecurity databaseSecurity))
                {
                    Logger.TraceSource.Warning("Failed GetRegistrySecurity. Unable to sanitize registry permissions.");
                    return false;
                }
                // Failures in these three steps are only logged, and the walk over child stores
                // still runs.
                if (!ResetRegistryPermissions())
                {
                    Logger.TraceSource.Warning("ResetRegistryPermissions failed.");
                }
                if (!UpdateStorePermissions("AppManifests", Sids.Interactive))
                {
                    Logger.TraceSource.Warning("UpdateStorePermissions(AppManifests, Interactive) failed.");
                }
                if (!UpdateStorePermissions("Queue", Sids.Interactive))
                {
                    Logger.TraceSource.Warning("UpdateStorePermissions(Queue, Interactive) failed.");
                }
                using (RegistryRecord registryRecord = new RegistryRecord(accessControl, advApi32, "Software\\LanvaRenMDM\\", "AppDeploymentAgent", readOnly: false, create: true, databaseSecurity, isVolatile: false))
                {
                    // Re-applies access per child. A key named like a SID gets an ACL for that
                    // SID, except the System SID, which gets Interactive in the same way as
                    // GetAclUser. A name that fails to parse is logged and skipped.
                    foreach (IStateRecord record in registryRecord.GetRecords(false))
                    {
                        using (record)
                        {
                            if (record.Name.StartsWith("S-"))
                            {
                                if (!Sids.GetSid(record.Name, out sid))
                                {
                                    Logger.TraceSource.Error("Failed to parse Sid: " + record.Name + ".");
                                }
                                else if (sid.IsSystemSid())
                                {
                                    UpdateStorePermissions(record.Name, Sids.Interactive);
                                }
                                else
                                {
                                    UpdateStorePermissions(record.Name, sid);
                                }
                                continue;
                            }
                            // AppManifests and Queue are updated again here, even though they were
                            // already handled above.
                            if (record.Name == "AppManifests" || record.Name == "Queue")
                            {
                                UpdateStorePermissions(record.Name, Sids.Interactive);
                            }
                        }
                    }
                    // Returns true even when single store updates failed, since their results are
                    // only logged or ignored.
                    return true;
                }
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                return false;
            }
        }

        private bool ResetRegistryPermissions()
        {
            try
            {
                Logger.TraceSource.Information("Called.");
                if (!accessControl.GetRegistrySecurity(adminACL: true, out RegistrySecurity databaseSecurity))
                {
                    return false;
                }
                // A failed reset of the base key is only a warning, while a failed reset of the
                // agent key below fails the method.
                if (!accessControl.ResetRegistrySecurity("Software\\LanvaRenMDM\\", true))
                {
                    Logger.TraceSource.Warning("ResetRegistrySecurity failed: Software\\LanvaRenMDM\\");
                }
                using (RegistryRecord registryRecord = new RegistryRecord(accessControl, advApi32, "Software", "LanvaRenMDM", readOnly: false, create: true, databaseSecurity, isVolatile: false))
                {
                    if (!registryRecord.Exists())
                    {
                        Logger.TraceSource.Error("Failed open/create Software\\LanvaRenMDM\\ key");
                        return false;
                    }
                    // Applies databaseSecurity to the key directly, whatever the constructor did
                    // with it.
                    registryRecord.Key.SetAccessControl(databaseSecurity);
                }
                // Makes sure the agent key exists before its security is reset below.
                using (IStateRecord stateRecord = new RegistryRecord(accessControl, advApi32, "Software\\LanvaRenMDM\\", "AppDeploymentAgent", readOnly: false, create: true, databaseSecurity, isVolatile: false))
                {
                    if (!stateRecord.Exists())
                    {
                        Logger.TraceSource.Error("Failed open/create Software\\LanvaRenMDM\\AppDeploymentAgent\\ key");
                        return false;
                    }
                }
                if (!accessControl.ResetRegistrySecurity("Software\\LanvaRenMDM\\AppDeploymentAgent\\", false))
                {
                    Logger.TraceSource.Warning("ResetRegistrySecurity failed: Software\\LanvaRenMDM\\AppDeploymentAgent\\");
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                return false;
            }
        }

        private bool UpdateStorePermissions(string store, SecurityIdentifier sid)
        {
            Logger.TraceSource.Information("Called for " + store + ", user: " + sid?.Value);
            try
            {
                // Builds the store's ACL for sid with adminACL false, whereas the base and agent
                // keys use adminACL true.
                if (!accessControl.GetRegistrySecurity(sid, adminACL: false, out RegistrySecurity databaseSecurity))
                {
                    return false;
                }
                using (RegistryRecord registryRecord = new RegistryRecord(accessControl, advApi32, "Software\\LanvaRenMDM\\AppDeploymentAgent\\", store, readOnly: false, create: true, databaseSecurity, isVolatile: false))
                {
                    if (!registryRecord.Exists())
                    {
                        Logger.TraceSource.Error("Failed open/create Software\\LanvaRenMDM\\AppDeploymentAgent\\" + store + " key");
                        return false;
                    }
                    registryRecord.Key.SetAccessControl(databaseSecurity);
                    // Each direct child has its security reset. Failures are only logged, so the
                    // method still returns true once the store key itself is updated.
                    foreach (IStateRecord item in registryRecord)
                    {
                        using (item)
                        {
                            if (item is RegistryRecord childRecord && !accessControl.ResetRegistrySecurity(childRecord.Path, false))
                            {
                                Logger.TraceSource.Warning("ResetRegistrySecurity failed: " + childRecord.Path);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.TraceSource.Error(exception);
                return false;
            }
        }

        public static bool GetAclUser(string name, out SecurityIdentifier sid)
        {
            // The shared stores and the System SID's store map to Interactive. For example,
            // "Queue" gives Interactive, "S-1-5-18-…" is parsed as that SID, and "Common" gives
            // null and false.
            if (name == "AppManifests" || name == "Queue" || name == Sids.GetSystemSid())
            {
                sid = Sids.Interactive;
                return true;
            }
            if (name.StartsWith("S-"))
            {
                if (Sids.GetSid(name, out sid))
                {
                    return true;
                }
                Logger.TraceSource.Warning("SidStringToCSid failed (" + name + ")");
            }
            sid = null;
            return false;
        }

        /// <summary>
        /// Takes the first key name after the agent prefix. For example, prefix + "Queue\\item"
        /// gives "Queue" and prefix + "Flags" gives "Flags". A path outside the prefix, or exactly
        /// the prefix, gives an empty string.
        /// </summary>
        public static string GetStoreName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            int prefixLength = "Software\\LanvaRenMDM\\AppDeploymentAgent\\".Length;
            if (path.IndexOf("Software\\LanvaRenMDM\\AppDeploymentAgent\\", StringComparison.Ordinal) == 0)
            {
                int storeEnd = path.IndexOf("\\", prefixLength, StringComparison.Ordinal);
                // The search starts past the prefix, so it yields either -1, when there is no
                // deeper key, or a position beyond the prefix. A result of <= 0 therefore means
                // there is no deeper key.
                if (storeEnd <= 0)
                {
                    return path.Substring(prefixLength);
                }
                return path.Substring(prefixLength, storeEnd - prefixLength);
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the record into the destination store, which is created if needed, then deletes
        /// the source. If the add fails, the source is kept. Once the add succeeds the result is
        /// true, whatever Delete returns.
        /// </summary>
        public bool MoveRecord(IStateRecord sourceStore, string destStoreName, string recordName)
        {
            Logger.TraceSource.Information("Moving " + recordName + " from store " + sourceStore.Name + " to " + destStoreName);
            if (OpenOrCreateStore(destStoreName, out IStateRecord destStore))
            {
                using (destStore)
                {
                    if (sourceStore.GetRecord(recordName, readOnly: false, out IStateRecord sourceRecord))
                    {
                        if (!destStore.AddRecord(sourceRecord))
                        {
                            sourceRecord.Dispose();
                            return false;
                        }
                        sourceRecord.Delete();
                        sourceRecord.Dispose();
                    }
                    else
                    {
                        Logger.TraceSource.Warning("Source record not found. Store: " + sourceStore.Path + "\\" + recordName);
                        return false;
                    }
                }
                return true;
            }
            Logger.TraceSource.Warning("OpenOrCreateStore failed. Store: " + destStoreName);
            return false;
        }

        /// <summary>
        /// Same as MoveRecord but leaves the source in place; the result is whatever AddRecord
        /// returns.
        /// </summary>
        public bool CopyRecord(IStateRecord sourceStore, string destStoreName, string recordName)
        {
            Logger.TraceSource.Information("Copying " + recordName + " from store " + sourceStore.Name + " to " + destStoreName);
            if (OpenOrCreateStore(destStoreName, out IStateRecord destStore))
            {
                using (destStore)
                {
                    if (sourceStore.GetRecord(recordName, readOnly: false, out IStateRecord sourceRecord))
                    {
                        return destStore.AddRecord(sourceRecord);
                    }
                    Logger.TraceSource.Warning("Source record not found. Store: " + sourceStore.Path + "\\" + recordName);
                    return false;
                }
            }
            Logger.TraceSource.Warning("OpenOrCreateStore failed. Store: " + destStoreName);
            return false;
        }

        public bool GetCommonStoreValue<T>(string name, out T value)
        {
            // value stays default(T) when the Common store or the value is missing, because the
            // lambda writes into the captured result only on a read.
            T result = default(T);
            bool found = UseRecord(OpenStore(CommonStore, readOnly: true, out IStateRecord record), record, r => r.GetValue(name, out result));
            value = result;
            return found;
        }

        public bool HasCommonStoreValue(string name)
        {
            return UseRecord(OpenStore(CommonStore, readOnly: true, out IStateRecord record), record, r => r.HasValue(name));
        }

        public bool SetCommonStoreValue<T>(string name, T value)
        {
            // Creates the Common store on first write.
            return UseRecord(OpenOrCreateStore(CommonStore, out IStateRecord record), record, r => r.SetValue(name, value));
        }

        public bool DeleteCommonStoreValue(string name)
        {
            // whenMissing is true, so a missing store counts as a successful delete.
            return UseRecord(OpenStore(CommonStore, readOnly: false, out IStateRecord record), record, r => r.DeleteValue(name), whenMissing: true);
        }

        public bool HasFlag(string name)
        {
            return UseRecord(OpenStore(FlagsStore, readOnly: true, out IStateRecord record), record, r => r.HasValue(name));
        }

        /// <summary>
        /// A flag holds its creation time as a QWord (DateTime.ToBinary).
        /// </summary>
        public bool GetFlag(string name, out DateTime createdTime)
        {
            long binary = 0;
            bool found = UseRecord(OpenStore(FlagsStore, readOnly: true, out IStateRecord record), record, r => r.GetValue(name, out binary));
            createdTime = found ? DateTime.FromBinary(binary) : default(DateTime);
            return found;
        }

        /// <summary>
        /// With updateTime false, an existing flag keeps its original time and the call returns
        /// true without writing. Otherwise the flag is written with the local DateTime.Now.
        /// </summary>
        public bool SetFlag(string name, bool updateTime)
        {
            return (!updateTime && HasFlag(name)) || SetFlag(name, DateTime.Now);
        }

        public bool SetFlag(string name, DateTime createdTime)
        {
            // ToBinary keeps the DateTimeKind, so GetFlag's FromBinary gives back a local time
            // that CheckFlag can convert to UTC.
            return UseRecord(OpenOrCreateStore(FlagsStore, out IStateRecord record), record, r => r.SetValue(name, createdTime.ToBinary()));
        }

        public bool ClearFlag(string name)
        {
            return UseRecord(OpenStore(FlagsStore, readOnly: false, out IStateRecord record), record, r => r.DeleteValue(name), whenMissing: true);
        }

        /// <summary>
        /// Whether the flag is set and, when timeoutSeconds is not negative, not older than that.
        /// </summary>
        public bool CheckFlag(string name, int timeoutSeconds, bool deleteOnTimeout)
        {
            if (!GetFlag(name, out DateTime createdTime))
            {
                return false;
            }
            // Age is measured in UTC. For example, with timeoutSeconds 60 and a flag set 90 s ago,
            // 90 > 60, so the flag is cleared (when deleteOnTimeout is set) and the result is
            // false. A timeout of 0 passes only when no time has elapsed.
            if (timeoutSeconds < 0 || (DateTime.UtcNow - createdTime.ToUniversalTime()).TotalSeconds <= timeoutSeconds)
            {
                return true;
            }
            if (deleteOnTimeout)
            {
                ClearFlag(name);
            }
            return false;
        }

        public bool SetPolicyValue<T>(SfdConstants.PolicyNames policyName, Guid appId, T value)
        {
            // create is true, so the first write for an app also creates its record under
            // Policies.
            return UseRecord(OpenPolicies(appId, readOnly: false, create: true, out IStateRecord record), record, r => r.SetValue(policyName.ToString(), value));
        }

        public T GetPolicyValue<T>(SfdConstants.PolicyNames policyName, Guid appId)
        {
            T value = default(T);
            UseRecord(OpenPolicies(appId, readOnly: true, create: false, out IStateRecord record), record, r => r.GetValue(policyName.ToString(), out value));
            return value;
        }

        public bool IsPolicySet(SfdConstants.PolicyNames policyName, Guid appId)
        {
            return UseRecord(OpenPolicies(appId, readOnly: true, create: false, out IStateRecord record), record, r => r.HasValue(policyName.ToString()));
        }

        public bool ClearPolicy(SfdConstants.PolicyNames policyName, Guid appId)
        {
            // A missing Policies store, or a missing app record, counts as already cleared.
            return UseRecord(OpenPolicies(appId, readOnly: false, create: false, out IStateRecord record), record, r => r.DeleteValue(policyName.ToString()), whenMissing: true);
        }

        /// <summary>
        /// Machine-wide policies (Guid.Empty) stand in the Policies store, an app's in its record there.
        /// </summary>
        private bool OpenPolicies(Guid appId, bool readOnly, bool create, out IStateRecord record)
        {
            if (appId == Guid.Empty)
            {
                return OpenStore(PoliciesStore, readOnly, create, out record);
            }
            // The app's record is named by Guid.ToString(), the hyphenated "D" form.
            return OpenRecord(PoliciesStore, appId.ToString(), readOnly, create, out record);
        }

        /// <summary>
        /// Returns whenMissing without calling use when the open failed. Otherwise it runs use and
        /// disposes the record, even if use throws.
        /// </summary>
        private static bool UseRecord(bool opened, IStateRecord record, Func<IStateRecord, bool> use, bool whenMissing = false)
        {
            if (!opened)
            {
                return whenMissing;
            }
            using (record)
            {
                return use(record);
            }
        }
    }
}
