/*
 * Ways a command can be run, from a reader through to a bulk copy.
 */
namespace CoreLibrary
{
    public enum ExecuteType
    {
        Reader = 0,
        Scalar = 1,
        NonQuery = 2,
        Fill = 3,
        BulkCopy = 4,
    }
}
