/*
 * Forwards every ISettings call unchanged to the common store of IStateStore, so flags written
 * through it live in that shared store.
 */
using EvteTo.Hub.SfdAgent.Common;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public class Settings : ISettings
    {
        private readonly IStateStore stateStore;

        public Settings(IStateStore stateStore)
        {
            this.stateStore = stateStore;
        }

        /// <summary>
        /// Every result, including false for missing values, comes straight from the store.
        /// </summary>
        public bool GetValue<T>( string name, out T value) => stateStore.GetCommonStoreValue( name, out value );
        public bool HasValue(string name) => stateStore.HasCommonStoreValue( name );
        public bool SetValue<T>( string name, T value)    => stateStore.SetCommonStoreValue( name, value );
        public bool DeleteValue(string name)              => stateStore.DeleteCommonStoreValue( name );
    }
}
