using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

using FAXCOMEXLib;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// Sends faxes through the Windows Fax Service (its COM API, FAXCOMEXLib) and raises the status
    /// changes of the jobs it submitted.
    /// </summary>
    public class FaxService
    {
        private readonly Logger _logger;
        private readonly string _serverName;
        private readonly int _queueSize;

        private FaxServer _faxServer;
        // Ids of submitted jobs whose final status has not been heard yet.
        private readonly HashSet<string> _sending = new HashSet<string>();

        public event EventHandler<JobStatusEventArgs> JobStatusUpdated;

        /// <summary>
        /// Settings of the FaxSender section, which may be missing: ServerName (empty for the local
        /// fax server) and QueueSize (how many jobs the outgoing queue may hold, 10 by default).
        /// </summary>
        public FaxService(NameValueCollection section, Logger logger)
        {
            _logger = logger;
            _serverName = section?["ServerName"] ?? "";
            if (!int.TryParse(section?["QueueSize"], out _queueSize) || _queueSize < 1)
                _queueSize = 10;
        }

        public void Connect()
        {
            if (_faxServer != null)
                return;
            try
            {
                FaxServer faxServer = new FaxServer();
                faxServer.Connect(_serverName);
                faxServer.OnOutgoingJobChanged += OnOutgoingJobChanged;
                faxServer.ListenToServerEvents(FAX_SERVER_EVENTS_TYPE_ENUM.fsetOUT_QUEUE);
                _faxServer = faxServer;
            }
            catch (Exception e)
            {
                _logger.WriteError("Fax server connect", e);
            }
        }

        /// <summary>
        /// The connection stays open while submitted jobs are still sending, so that their status
        /// changes are heard.
        /// </summary>
        public void Disconnect()
        {
            lock (_sending)
            {
                if (_faxServer == null || _sending.Any())
                    return;
            }
            try
            {
                _faxServer.Disconnect();
            }
            catch (Exception e)
            {
                _logger.WriteError("Fax server disconnect", e);
            }
            _faxServer = null;
        }

        /// <summary>
        /// How many more jobs the outgoing queue may take now; 0 when the server can't be reached.
        /// </summary>
        public int CheckOutgoingQueue()
        {
            try
            {
                return Math.Max(0, _queueSize - _faxServer.Folders.OutgoingQueue.GetJobs().Count);
            }
            catch (Exception e)
            {
                _logger.WriteError("Fax outgoing queue", e);
                return 0;
            }
        }

        /// <summary>
        /// Submits at most jobsAllow jobs, downloading the file of a job that has none. Returns the
        /// last error message, or null when there was none.
        /// </summary>
        public string AddOutgoingJob(List<SendingJob> jobs, int jobsAllow, SenderProcessor processor, out bool saveJobs)
        {
            saveJobs = false;
            string result = null;
            foreach (SendingJob job in jobs.Take(jobsAllow))
            {
                try
                {
                    if (!File.Exists(job.FilePath) && !processor.GetFileToSend(job))
                    {
                        result = "Can't get file for " + job.DocumentName;
                        _logger.WriteError(result, null);
                        continue;
                    }
                    FaxDocument document = new FaxDocument { Body = job.FilePath, DocumentName = job.DocumentName };
                    document.Recipients.Add(job.Destination);
                    lock (_sending)
                    {
                        job.Id = ((string[])document.ConnectedSubmit(_faxServer))[0];
                        _sending.Add(job.Id);
                    }
                    job.Status = JobStatus.Processing;
                    job.LastAttempt = DateTime.Now;
                    saveJobs = true;
                    _logger.WriteInfo($"{job.DocumentName} submitted as fax job {job.Id} to {job.Destination}");
                }
                catch (Exception e)
                {
                    result = "Fax submit " + job.DocumentName + ": " + e.Message;
                    _logger.WriteError("Fax submit " + job.DocumentName, e);
                }
            }
            return result;
        }

        /// <summary>
        /// The Processing jobs whose fax job stands in the outgoing archive.
        /// </summary>
        public List<SendingJob> GetSent(List<SendingJob> jobs)
        {
            List<string> archived = new List<string>();
            try
            {
                FaxOutgoingMessageIterator messages = _faxServer.Folders.OutgoingArchive.GetMessages(100);
                for (messages.MoveFirst(); !messages.AtEOF; messages.MoveNext())
                    archived.Add(messages.Message.Id);
            }
            catch (Exception e)
            {
                _logger.WriteError("Fax outgoing archive", e);
            }
            List<SendingJob> sent = jobs.Where(t => t.Status == JobStatus.Processing && archived.Contains(t.Id)).ToList();
            lock (_sending)
                _sending.ExceptWith(sent.Select(t => t.Id));
            return sent;
        }

        private void OnOutgoingJobChanged(FaxServer faxServer, string jobId, FaxJobStatus jobStatus)
        {
            JobStatus status = JobStatus.Processing;
            if (jobStatus.Status == FAX_JOB_STATUS_ENUM.fjsCOMPLETED)
                status = JobStatus.Completed;
            else if (jobStatus.Status == FAX_JOB_STATUS_ENUM.fjsFAILED)
                status = JobStatus.Error;
            lock (_sending)
            {
                if (status != JobStatus.Processing)
                    _sending.Remove(jobId);
            }
            JobStatusUpdated?.Invoke(this, new JobStatusEventArgs { JobId = jobId, Status = status, Description = "status: " + jobStatus.Status });
        }
    }
}
