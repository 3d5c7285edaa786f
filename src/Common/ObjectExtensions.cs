using System;

namespace EvteTo.Hub.SfdAgent.Common
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Reads a value back as it was written to the registry: enums as their number,
        /// bools as "True" / "False" or a number, unsigned numbers in the signed kind of their size.
        /// </summary>
        public static T CastTo<T>(this object value)
        {
            if (value is T same)
            {
                return same;
            }
            var type = typeof(T);
            if (type.IsEnum)
            {
                return (T)Enum.ToObject(type, value);
            }
            if (type == typeof(uint) && value is int intValue)
            {
                return (T)(object)unchecked((uint)intValue);
            }
            if (type == typeof(ulong) && value is long longValue)
            {
                return (T)(object)unchecked((ulong)longValue);
            }
            return (T)Convert.ChangeType(value, type);
        }
    }
}
