/*
 * Property-only marker attribute; it carries no values, just its presence.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoreUpdateAttribute : Attribute
    {
    }
}
