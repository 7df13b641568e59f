using System;

namespace Talberia
{
    /// <summary>
    /// An enum value's key is the text it is stored under: its member name.
    /// </summary>
    public static class EnumKeyValue
    {
        public static T GetEnum<T>(this string key) where T : Enum
        {
            return (T)GetEnum(typeof(T), key);
        }

        /// <summary>
        /// An empty key gives the enum's zero value; a member name or a number gives that member.
        /// </summary>
        public static object GetEnum(Type enumType, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return Activator.CreateInstance(enumType);

            return Enum.Parse(enumType, key.Trim(), true);
        }

        public static string GetKey(this Enum value)
        {
            return value?.ToString();
        }
    }
}
