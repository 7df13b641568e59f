using System;
namespace CoreLibrary.Connector
{
    [Flags]
    public enum OutputQueryType
    {
        None = 0,
        Add = 1,
        Update = 2,
        /// <summary>
        /// All is its own bit, 4, and not the union Add | Update.
        /// </summary>
        All = 4,
    }
}
