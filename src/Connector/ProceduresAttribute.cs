/*
 * Class attribute with four optional procedure names, set as named arguments, as SqlLog does for
 * Get, Add, Update and Delete.
 */
using System;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProceduresAttribute : Attribute
    {
        public String Get { get; set; }
        public String Add { get; set; }
        public String Update { get; set; }
        public String Delete { get; set; }
    }
}
