/*
 * Contract exposing a settable current connection and connection string index, plus a method
 * returning a connector.
 */
namespace CoreLibrary.Connector.Core
{
    public interface ISqlConnection
    {
        // Properties
        CytatorSqlConnection CurrentConnection { get; set; }
        int ConnectionStringIndex { get; set; }

        // Methods
        CytatorSqlConnector GetConnector();

    }
}
