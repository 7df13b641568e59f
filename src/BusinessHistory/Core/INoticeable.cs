/*
 * Contract for objects that store their fields and raise notices on creation, update or deletion.
 */
namespace CoreLibrary.BusinessHistory.Core
{
    public interface INoticeable
    {
        // Methods
        void NotifyCreated();
        void NotifyDeleted();
        void NotifyUpdated();
        void StoreFields();

    }
}
