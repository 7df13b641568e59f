
/*
 * A contract that holds a settable CytatorSqlConnection as the current connection.
 */
namespace CoreLibrary.Connector.Core
{
    public interface ISqlCurrentConnection
    {
        CytatorSqlConnection CurrentConnection { get; set; }
    }
}
