/*
 * Kinds of operation with explicit numeric values: Create is zero and Information is three.
 */
namespace CoreLibrary.BusinessHistory
{
    public enum OperationTypes
    {
        Create = 0,
        Update = 1,
        Delete = 2,
        Information = 3
    }
}
