namespace Sending.Entities
{
    /// <summary>
    /// A request to add sending events to a package
    /// </summary>
    public class AddSendingEventsRequest
    {
        /// <summary>
        /// Package Id
        /// </summary>
        public long PackageId { get; set; }

        /// <summary>
        /// Events
        /// </summary>
        public SendingEvent[] Events { get; set; }

    }
}
