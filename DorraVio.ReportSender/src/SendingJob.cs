using System;

using Sending.Entities;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// A fax package to send, saved in jobs.list
    /// </summary>
    public class SendingJob
    {
        /// <summary>
        /// Fax job id; empty until the job is handed to the fax service
        /// </summary>
        public string Id { get; set; }

        public int ClientId { get; set; }

        public long PackageId { get; set; }

        public string Destination { get; set; }

        public DestinationTypes DestinationType { get; set; }

        public JobStatus Status { get; set; }

        /// <summary>
        /// When the job was last handed to the fax service or last finished
        /// </summary>
        public DateTime LastAttempt { get; set; }

        public int AttemptCount { get; set; }

        public string FilePath { get; set; }

        public string DocumentName { get; set; }

        public SendingJob()
        {
        }

        public SendingJob(int clientId, long packageId, string destination, DestinationTypes destinationType)
        {
            ClientId = clientId;
            PackageId = packageId;
            DocumentName = "FaxPack_" + clientId + "_" + packageId;
            Reset(destination, destinationType);
        }

        public void InitFile(string path)
        {
            FilePath = path;
        }

        /// <summary>
        /// Ends an attempt. A failed job then waits from now on before the next one.
        /// </summary>
        public void FinishJob(bool delivered)
        {
            Status = delivered ? JobStatus.Completed : JobStatus.Error;
            AttemptCount++;
            LastAttempt = DateTime.Now;
        }

        /// <summary>
        /// Puts the job back to wait; it is no longer in the fax service.
        /// </summary>
        public void InQueue()
        {
            Status = JobStatus.Wait;
            Id = null;
        }

        /// <summary>
        /// Starts the job over for a new destination.
        /// </summary>
        public void Reset(string destination, DestinationTypes destinationType)
        {
            Destination = destination;
            DestinationType = destinationType;
            AttemptCount = 0;
            LastAttempt = DateTime.MinValue;
            InQueue();
        }
    }
}
