/*
 * Named flags that carry a creation time and can be set, read, cleared or checked against a
 * timeout.
 */
using System;

namespace EvteTo.Hub.SfdAgent.Common
{
    public interface ISfdFlags
    {
        bool HasFlag(string name);
        bool GetFlag(string name, out DateTime createdTime);
        bool SetFlag(string name, bool updateTime = false);
        bool SetFlag(string name, DateTime createdTime);
        bool ClearFlag(string name);
        /// <summary>
        /// The defaults here, -1 and true, are not offered by IStateStore's CheckFlag.
        /// </summary>
        bool CheckFlag(string name, int timeoutSeconds = -1, bool deleteOnTimeout = true);
    }
}
