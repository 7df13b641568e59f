/*
 * Marker for properties; its simple name is the same as System.ComponentModel.ReadOnlyAttribute.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReadOnlyAttribute : Attribute
    {
        public ReadOnlyAttribute()
        {
        }
    }
}
