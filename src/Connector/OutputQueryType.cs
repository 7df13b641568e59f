/*
 * Combinable output query flags, where All is Add | Update, value 3.
 */
using System;
namespace CoreLibrary.Connector
{
    [Flags]
    public enum OutputQueryType
    {
        None = 0,
        Add = 1,
        Update = 2,
        All = Add | Update,
    }
}
