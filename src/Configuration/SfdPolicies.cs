/*
 * Reads and writes policy values through the injected state store, either machine-wide or for one
 * app. The overloads without an appId pass Guid.Empty, which the store treats as the machine-wide
 * scope. The IsPolicySet and ClearPolicy overloads without an appId route through their appId
 * overloads, so both paths share one store call.
 */
using System;

using EvteTo.Hub.SfdAgent.Common;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public class SfdPolicies
    {
        private readonly IStateStore _stateStore;

        public SfdPolicies(IStateStore stateStore)
        {
            _stateStore = stateStore;
        }

        public bool SetPolicyValue<T>(SfdConstants.PolicyNames policyName, T value)
        {
            return _stateStore.SetPolicyValue(policyName, Guid.Empty, value);
        }

        public bool SetPolicyValue<T>(SfdConstants.PolicyNames policyName, Guid appId, T value)
        {
            return _stateStore.SetPolicyValue(policyName, appId, value);
        }

        /// <summary>
        /// Returns default(T) both when the policy is absent and when it holds that value. Use
        /// IsPolicySet to tell the two apart.
        /// </summary>
        public T GetPolicyValue<T>(SfdConstants.PolicyNames policyName)
        {
            return _stateStore.GetPolicyValue<T>(policyName, Guid.Empty);
        }

        public T GetPolicyValue<T>(SfdConstants.PolicyNames policyName, Guid appId)
        {
            return _stateStore.GetPolicyValue<T>(policyName, appId);
        }

        public bool IsPolicySet(SfdConstants.PolicyNames policy)
        {
            return IsPolicySet(policy, Guid.Empty);
        }

        public bool IsPolicySet(SfdConstants.PolicyNames policyName, Guid appId)
        {
            return _stateStore.IsPolicySet(policyName, appId);
        }

        public bool ClearPolicy(SfdConstants.PolicyNames policy)
        {
            return ClearPolicy(policy, Guid.Empty);
        }

        public bool ClearPolicy(SfdConstants.PolicyNames policyName, Guid appId)
        {
            return _stateStore.ClearPolicy(policyName, appId);
        }
    }
}
