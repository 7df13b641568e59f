/*
 * Codes for the latest failure, with None as zero meaning no error.
 */
namespace CoreLibrary
{
    public enum LastError
    {
        None = 0,
        NotFound = 1,
        ConnectionFailure = 2,
        NoConnection = 3,
    }
}
