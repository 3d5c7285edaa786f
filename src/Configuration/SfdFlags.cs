/*
 * Exposes named flags by passing every call unchanged to the injected state store. By default,
 * CheckFlag uses a timeout of -1, which means a flag never expires, and it deletes a flag that has
 * expired.
 */
using System;

using EvteTo.Hub.SfdAgent.Common;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public class SfdFlags : ISfdFlags
    {
        private readonly IStateStore _stateStore;

        public SfdFlags(IStateStore stateStore)
        {
            _stateStore = stateStore;
        }

        public bool HasFlag(string name)
        {
            return _stateStore.HasFlag(name);
        }

        public bool GetFlag(string name, out DateTime createdTime)
        {
            return _stateStore.GetFlag(name, out createdTime);
        }

        public bool SetFlag(string name, bool updateTime = false)
        {
            return _stateStore.SetFlag(name, updateTime);
        }

        public bool SetFlag(string name, DateTime createdTime)
        {
            return _stateStore.SetFlag(name, createdTime);
        }

        public bool ClearFlag(string name)
        {
            return _stateStore.ClearFlag(name);
        }

        /// <summary>
        /// A negative timeoutSeconds skips the age check. With a non-negative value, a flag older
        /// than that many seconds reads as unset and is cleared unless deleteOnTimeout is false.
        /// </summary>
        public bool CheckFlag(string name, int timeoutSeconds = -1, bool deleteOnTimeout = true)
        {
            return _stateStore.CheckFlag(name, timeoutSeconds, deleteOnTimeout);
        }
    }
}
