/*
 * Class attribute giving a table name, which the constructor sets and nothing can change
 * afterwards.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public String Name { get; private set; }

        public TableAttribute(String name)
        {
            Name = name;
        }
    }
}
