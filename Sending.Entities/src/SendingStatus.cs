namespace Sending.Entities
{
    /// <summary>
    /// Status of the send
    /// </summary>
    public enum SendingStatus {

        /// <summary>
        /// Sending in manual mode (by human operator)
        /// </summary>
        ManualDelivery = -2,

        /// <summary>
        /// Error
        /// </summary>
        Error = -1,
        /// <summary>
        /// Ready to send
        /// </summary>
        ReadyToSend = 0,
        /// <summary>
        /// Sending
        /// </summary>
        Sending = 1,
        /// <summary>
        /// Dialing
        /// </summary>
        Dialing = 2,
        /// <summary>
        /// Delivered
        /// </summary>
        Delivered = 3,
        /// <summary>
        /// Paused
        /// </summary>
        Paused = 4,
        /// <summary>
        /// Cancelled
        /// </summary>
        Cancelled = 5,
        /// <summary>
        /// Mark as delivered
        /// </summary>
        MarkAsDelivered = 6


    }


}
