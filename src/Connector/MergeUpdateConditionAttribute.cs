/*
 * Property-only marker attribute with no members of its own.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MergeUpdateConditionAttribute : Attribute
    {
    }
}
