/*
 * Contract for an object that reports its edit state and can be saved or deleted.
 */
namespace CoreLibrary.Business.Core
{
    public interface IEditableBusinessObject
    {
        // Properties
        bool IsDirty { get; }
        bool IsNew { get; }
        bool IsSavable { get; }
        bool IsValid { get; }

        // Methods
        void Delete();
        int Save();

    }
}
