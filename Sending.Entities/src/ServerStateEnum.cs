namespace Sending.Entities
{
    /// <summary>
    /// Engine state
    /// </summary>
    public enum ServerStateEnum
    {
        /// <summary>
        /// Unknown server status.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Server is paused.
        /// </summary>
        Paused = 1,

        /// <summary>
        /// Server is active.
        /// </summary>
        Active = 2,

        /// <summary>
        /// Server is pausing
        /// </summary>
        Pausing = 3,

        /// <summary>
        /// Server is resuming
        /// </summary>
        Resuming = 4

    }
}
