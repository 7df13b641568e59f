/*
 * Combinable flags naming operations for output parameters, with None as the empty set.
 */
using System;
namespace CoreLibrary.Connector
{
    [Flags]
    public enum OutputParameterType
    {
        None = 0,
        Add = 1,
        Update = 2,
        Delete = 4,
        Get = 8,
    }
}
