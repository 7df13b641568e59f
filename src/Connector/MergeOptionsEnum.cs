/*
 * Combinable merge flags, where InsertUpdate is Insert | Update (3) and InsertUpdateDelete adds
 * Delete (7).
 */
using System;
namespace CoreLibrary.Connector
{
    [Flags]
    public enum MergeOptionsEnum
    {
        Insert = 1,
        InsertUpdate = 3,
        Update = 2,
        Delete = 4,
        InsertUpdateDelete = 7,
    }
}
