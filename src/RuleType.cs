namespace CoreLibrary
{
    public enum RuleType
    {
        /// <summary>
        /// Operation kinds Get, Add, Update, Delete and Do, numbered zero through four.
        /// </summary>
        Get = 0,
        Add = 1,
        Update = 2,
        Delete = 3,
        Do = 4,
    }
}
