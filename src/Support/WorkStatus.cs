namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// Task yield conditions.
    /// </summary>
    public enum WorkStatus
    {
        /// <summary>
        /// Unknown status.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Normal yield while still processing.
        /// </summary>
        InProgress = 0,

        /// <summary>
        /// Yield while blocked pending timer expiration.
        /// </summary>
        Blocked = 1,

        /// <summary>
        /// Processing complete.
        /// </summary>
        Done = 2,

        /// <summary>
        /// Yield command to move processing to the continuation.
        /// </summary>
        Continue = 3,

        /// <summary>
        /// Yield command to move processing to the base coroutine.
        /// </summary>
        Recurse = 4,
    }
}
