using System;

namespace Sending.Entities
{
    /// <summary>
    /// Sending event
    /// </summary>
    public class SendingEvent
    {
        /// <summary>
        /// Status
        /// </summary>
        public SendingStatus SendStatus { get; set; }

        /// <summary>
        /// Event time
        /// </summary>
        public DateTime EventTime { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }
    }
}
