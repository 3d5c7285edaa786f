/*
 * Describes a disposable, named node with a path that holds named values and child records.
 * Children are opened read-only or writable, or created on demand, and values come back either
 * with a default or with a success flag.
 */
using System;
using System.Collections.Generic;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public interface IStateRecord : IDisposable
    {
        string Name { get; }
        string Path { get; }
        bool Exists();
        bool HasValue(string name);
        T GetValue<T>(string name, T defaultValue = default(T));
        bool GetValue<T>(string name, out T value);
        bool SetValue<T>(string name, T value);
        bool DeleteValue(string name);
        IEnumerable<(string Name, object Value)> GetValues();
        bool Delete();
        bool DeleteRecord(string name);
        bool HasRecord(string name);
        bool GetRecord(string name, bool readOnly, out IStateRecord record);
        IStateRecord GetOrCreateRecord(string name);
        bool AddRecord(IStateRecord record);
        bool Save();
        IEnumerable<IStateRecord> GetRecords(bool readOnly);
    }
}
