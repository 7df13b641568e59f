/*
 * Pairs a column schema with the value read for it from an object.
 */
using System;

namespace CoreLibrary.Connector.Core
{
    public class CytatorSqlColumnSchemaValue
    {
        public CytatorSqlColumnSchema Schema { get; set; }
        public Object Value { get; set; }
    }
}
