/*
 * Named, typed values with get, test, set and delete; each call reports success as a bool.
 */
namespace EvteTo.Hub.SfdAgent.Common
{
    public interface ISettings
    {
        bool GetValue<T>(string name, out T value);
        bool HasValue(string name);
        bool SetValue<T>(string name, T value);
        bool DeleteValue(string name);
    }
}
