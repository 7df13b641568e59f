/*
 * Empty marker attribute; it can be applied only to properties.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoreAttribute : Attribute
    {
    }
}
