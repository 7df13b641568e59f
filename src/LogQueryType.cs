/*
 * Chooses whether queries are logged always, by rule, or not at all.
 */
namespace CoreLibrary
{
    public enum LogQueryType
    {
        LogAllQueries = 0,
        LogByRule = 1,
        LogDisabled = 2,
    }
}
