/*
 * Contract for hooks called before and during a data portal fetch.
 */
namespace CoreLibrary.Connector.Core
{
    public interface IDataPortalFetch
    {
        // Methods
        void OnBeforeDataPortalFetch();
        void OnDataPortalFetch();

    }
}
