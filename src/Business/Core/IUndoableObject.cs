/*
 * Extends IBusinessObject with members to copy, accept and undo an object's state.
 */
namespace CoreLibrary.Business.Core
{
    public interface IUndoableObject : IBusinessObject
    {
        // Methods
        void AcceptChanges();
        void CopyState();
        void UndoChanges();

    }
}
