/*
 * Marker attribute for properties; it carries no data and defines no behavior of its own.
 */
using System;

namespace CoreLibrary.BusinessHistory
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotNotifyPropertyChangeAttribute : Attribute
    {
        public NotNotifyPropertyChangeAttribute()
        {
        }
    }
}
