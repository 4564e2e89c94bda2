using System.Collections.Generic;

namespace Sending.Entities
{
    /// <summary>
    /// Submit current state to the coordinator
    /// </summary>
    public class ServerStateUpdateRequest
    {
        /// <summary>
        /// Server Id
        /// </summary>
        public int ServerId { get; set; }

        /// <summary>
        /// Server State
        /// </summary>
        public ServerStateEnum ServerState { get; set; }

        /// <summary>
        /// Queue Size
        /// </summary>
        public int QueueSize { get; set; }
    }
}
