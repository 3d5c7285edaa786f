/*
 * Groups the store's operations in three sets: common values by name, flags with creation times,
 * and policies keyed by both a PolicyNames value and an app Guid. Unlike ISfdFlags, every flag
 * parameter here is required.
 */
using System;

using EvteTo.Hub.SfdAgent.Common;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public interface IStateStore
    {
        bool GetCommonStoreValue<T>(string name, out T value);
        bool HasCommonStoreValue(string name);
        bool SetCommonStoreValue<T>(string name, T value);
        bool DeleteCommonStoreValue(string name);

        bool HasFlag(string name);
        bool GetFlag(string name, out DateTime createdTime);
        bool SetFlag(string name, bool updateTime);
        bool SetFlag(string name, DateTime createdTime);
        bool ClearFlag(string name);
        bool CheckFlag(string name, int timeoutSeconds, bool deleteOnTimeout);

        bool SetPolicyValue<T>(SfdConstants.PolicyNames policyName, Guid appId, T value);
        T GetPolicyValue<T>(SfdConstants.PolicyNames policyName, Guid appId);
        bool IsPolicySet(SfdConstants.PolicyNames policyName, Guid appId);
        bool ClearPolicy(SfdConstants.PolicyNames policyName, Guid appId);
    }
}
