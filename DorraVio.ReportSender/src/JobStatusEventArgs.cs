using System;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// A status change of a fax job, raised by FaxService
    /// </summary>
    public class JobStatusEventArgs : EventArgs
    {
        public string JobId { get; set; }

        public JobStatus Status { get; set; }

        public string Description { get; set; }
    }
}
