using System;
using System.Data.SqlClient;

namespace CoreLibrary
{
    /// <summary>
    /// No connection string of the list could be opened.
    /// </summary>
    [Serializable]
    public class DatabaseConnectionException : Exception
    {
        public DatabaseConnectionException(string message)
            : base(message) { }

        /// <summary>
        /// Names the server and database of the connection string that was tried last.
        /// </summary>
        public DatabaseConnectionException(SqlConnectionStringBuilder connection, Exception innerException)
            : base(string.Format("{0} ({1}/{2})", innerException.Message, connection?.DataSource, connection?.InitialCatalog), innerException) { }
    }
}
