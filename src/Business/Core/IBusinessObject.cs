namespace CoreLibrary.Business.Core
{
    /// <summary>
    /// Marks the objects of the business layer.
    /// </summary>
    public interface IBusinessObject
    {
    }
}
