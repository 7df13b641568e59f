/*
 * Class attribute giving a view name through its constructor, as SqlLog does with SqlLog_View.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewAttribute : Attribute
    {
        public String Name { get; private set; }

        public ViewAttribute(String name)
        {
            Name = name;
        }
    }
}
