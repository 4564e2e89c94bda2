using System;

using Sending.Entities;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// A sending event of a package, saved in events.list until the API server accepts it
    /// </summary>
    public class PackageEvent
    {
        public int ClientId { get; set; }

        public long PackageId { get; set; }

        public SendingStatus SendStatus { get; set; }

        public DateTime EventTime { get; set; }

        public string Description { get; set; }
    }
}
