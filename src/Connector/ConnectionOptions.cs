/*
 * Connection settings: several connection strings, plus nullable flags that a caller can also
 * leave unset.
 */
using System;

namespace CoreLibrary.Connector
{
    public class ConnectionOptions
    {
        public String[] ConnectionStrings { get; set; }
        public LogQueryType? LogQuery { get; set; }
        public Boolean? ChangeConnectionIfNoRows { get; set; }
    }
}
