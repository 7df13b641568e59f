/*
 * Empty marker attribute restricted by AttributeUsage to properties.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RowVersionAttribute : Attribute
    {
    }
}
