/*
 * Marker attribute with no data, allowed only on properties.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class GetOnlyAttribute : Attribute
    {
    }
}
