/*
 * States a connection instance can report, from ONLINE to OFFLINE_SECONDARY.
 */
namespace CoreLibrary
{
    public enum ConnectionInstanceStatus
    {
        ONLINE = 0,
        RESTORING = 1,
        RECOVERING = 2,
        RECOVERY_PENDING = 3,
        SUSPECT = 4,
        EMERGENCY = 5,
        OFFLINE = 6,
        COPYING = 7,
        /// <summary>
        /// No member has the value 8 or 9.
        /// </summary>
        OFFLINE_SECONDARY = 10,
    }
}
