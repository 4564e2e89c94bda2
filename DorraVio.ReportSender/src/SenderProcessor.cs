/*
 * Runs fax delivery of report packages on three background threads and reports each package's
 * delivery events back through DataAccess. One thread polls every client for pending fax items and
 * merges them into a job list. A second hands waiting jobs to FaxService and re-queues jobs that
 * stalled; both of these threads work only inside the configured sending windows. Status changes
 * raised by FaxService become package events, and a third thread uploads them package by package,
 * then drops the reported events and finished jobs. Jobs and events sit in lists guarded by
 * reader-writer locks. They are rewritten as XML files in the task directory as they change and
 * are reloaded by Start before the threads begin.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

using Sending.Entities;

namespace DorraVio.ReportSender
{
    public class SenderProcessor
    {
        /// <summary>
        /// Wakes FileThreadProc early; SignalUpdate and Stop set it, otherwise the thread sleeps
        /// for _sleepInterval.
        /// </summary>
        private readonly AutoResetEvent _fileEvent = new AutoResetEvent(false);
        /// <summary>
        /// Wakes ProcessThreadProc when FileThreadProc finds jobs, and on Stop; GetFileToSend also
        /// waits on it between retries, so a signal there cuts that pause short.
        /// </summary>
        private readonly AutoResetEvent _processEvent = new AutoResetEvent(false);
        /// <summary>
        /// Only Stop sets this, so UpdateThreadProc otherwise sleeps its full 5 or 60 seconds
        /// before the next pass.
        /// </summary>
        private readonly AutoResetEvent _updateEvent = new AutoResetEvent(false);

        /// <summary>
        /// Time-of-day windows in which sending may happen; an empty list means no restriction at
        /// all.
        /// </summary>
        private readonly List<SendingSchedule> _sendingSchedules = new List<SendingSchedule>();

        private DataAccess _dataAccess;
        private Logger _logger;

        private string _taskDir;
        private string _archiveDir;
        private string _eventsFile;
        private string _jobsFile;

        private FaxService _faxSender;

        /// <summary>
        /// Pending and in-flight jobs, persisted to jobs.list; every read or change goes through
        /// _jobListLocker.
        /// </summary>
        private List<SendingJob> _jobList = new List<SendingJob>();
        // Synchronize access to shared data.
        private readonly ReaderWriterLockSlim _jobListLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// Events not yet reported to the server, persisted to events.list and removed only after a
        /// successful upload.
        /// </summary>
        private List<PackageEvent> _eventList = new List<PackageEvent>();
        // Synchronize access to shared data.
        private readonly ReaderWriterLockSlim _eventListLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// Loop flag for all three threads; Start sets it before creating them and Stop clears it
        /// before signalling them.
        /// </summary>
        private bool _isThreadWorking;
        private bool _isActive;

        private Thread _fileThread;
        private Thread _processThread;
        private Thread _updateThread;

        /// <summary>
        /// All intervals are in milliseconds and are fixed by the constructor from configuration.
        /// </summary>
        private readonly int _statusInterval;
        private readonly int _sleepInterval;
        private readonly int _sendAttempts;
        private readonly int _sendAttemptInterval;
        private readonly int _keepDeliveredFilesDays;

        private List<ClientInfo> _clientInfos;

        /// <summary>
        /// Gates both sending threads. It returns false only when windows are configured and the
        /// current time of day falls in none of them. Either way it logs a status line that lists
        /// which threads are alive.
        /// </summary>
        private bool CanSend()
        {
            string logSuffix = "";
            // The fields are copied into locals because Stop nulls them on another thread, which
            // could happen between the null check and the IsAlive call.
            Thread fileThread = _fileThread;
            Thread processThread = _processThread;
            Thread updateThread = _updateThread;
            if (fileThread != null && fileThread.IsAlive)
                logSuffix += Environment.NewLine + "FileThread is working";
            if (processThread != null && processThread.IsAlive)
                logSuffix += Environment.NewLine + "ProcessThread is working";
            if (updateThread != null && updateThread.IsAlive)
                logSuffix += Environment.NewLine + "UpdateThread is working";


            TimeSpan now = DateTime.Now.TimeOfDay;
            if (_sendingSchedules.Any() &&
                !_sendingSchedules.Any(t => now >= t.Start && now <= t.Stop))
            {
                _logger.WriteStatus("SCHEDULER is not possible" + logSuffix);
                return false;
            }

            _logger.WriteStatus("ACTIVE" + logSuffix);
            return true;
        }

        /// <summary>
        /// Reads limits from configs and falls back to defaults for missing or out-of-range values.
        /// It then builds the sending windows, creates the fax service and resolves the working
        /// directories; the threads start only in Start.
        /// </summary>
        public SenderProcessor(List<ClientInfo> clientInfos,
            DataAccess dataAccess,
            NameValueCollection configs,
            Logger logger)
        {
            _clientInfos = clientInfos;
            _dataAccess = dataAccess;
            _logger = logger;


            // A value under one minute, or one that does not parse, becomes 300000 ms, which is
            // five minutes.
            if (!int.TryParse(configs["SleepTimeInterval"], out _sleepInterval) || _sleepInterval < 1000 * 60)
                _sleepInterval = 1000 * 60 * 5;

            if (!int.TryParse(configs["StatusTimeInterval"], out _statusInterval) || _statusInterval < 1000 * 10)
                _statusInterval = 1000 * 30;

            // Only values above 10 are replaced; with the default of 3, a job is given up after
            // its third attempt.
            if (!int.TryParse(configs["SendAttempts"], out _sendAttempts) || _sendAttempts > 10)
                _sendAttempts = 3;

            // This is the minimum age of a job's last attempt before ProcessThreadProc retries it;
            // the default is ten minutes.
            if (!int.TryParse(configs["SendAttemptInterval"], out _sendAttemptInterval) || _sendAttemptInterval < 0)
                _sendAttemptInterval = 1000 * 60 * 10;

            // Zero makes ProcessFinishedFile delete finished files instead of moving them into the
            // dated archive folders.
            if (!int.TryParse(configs["KeepDeliveredFilesDays"], out _keepDeliveredFilesDays))
                _keepDeliveredFilesDays = 0;

            // The format is windows split by ';', each written as start-end in TimeSpan syntax.
            // Entries that do not split into two parsable times are skipped silently.
            string sendingScheduleString = configs["SendingSchedule"];
            if (!string.IsNullOrEmpty(sendingScheduleString))
            {
                string[] times;
                TimeSpan start, stop;
                foreach (string window in sendingScheduleString.Split(';'))
                {
                    times = window.Split('-');
                    if (times.Length == 2 && 
                        TimeSpan.TryParse(times[0], out start) && 
                        TimeSpan.TryParse(times[1], out stop))
                    {
                        // A window that wraps midnight is split in two. For example, 22:00-06:00
                        // becomes 22:00-23:59:59 plus 00:00-06:00.
                        if (start > stop)
                        {
                            _sendingSchedules.Add(new SendingSchedule {Start = start, Stop = new TimeSpan(23, 59, 59)});
                            start = TimeSpan.Zero;
                        }
                        _sendingSchedules.Add(new SendingSchedule { Start = start, Stop = stop });
                    }
                }
            }

            // The fax service reads its own "FaxSender" section. Its status events are routed into
            // ProcessJobStatus.
            NameValueCollection section = (NameValueCollection)ConfigurationManager.GetSection("FaxSender");
            _faxSender = new FaxService(section, _logger);
            _faxSender.JobStatusUpdated += FaxSenderOnJobStatusUpdated;

            _taskDir = configs["DataPath"];
            if (!string.IsNullOrEmpty(_taskDir))
            {
                try
                {
                    Directory.CreateDirectory(_taskDir);
                }
                catch (Exception e)
                {
                    _logger.WriteError("Can't create task directory", e);
                    _taskDir = null;
                }
            }

            // If DataPath is missing or cannot be created, a folder named after the executing
            // assembly under the system temp path is used instead.
            if (string.IsNullOrEmpty(_taskDir))
            {
                _taskDir = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name); // temp dir
                Directory.CreateDirectory(_taskDir);
            }

            _archiveDir = Path.Combine(_taskDir, "Delivered");
            Directory.CreateDirectory(_archiveDir);

            // Both list files are fixed here, so a later change to _taskDir in GetFileToSend does
            // not move them.
            _eventsFile = Path.Combine(_taskDir, "events.list");
            
            _jobsFile = Path.Combine(_taskDir, "jobs.list");
        }

        /// <summary>
        /// Runs on whatever thread FaxService raises the event on. The job is found by its fax Id
        /// under a read lock that is released before ProcessJobStatus, so lockList is passed as
        /// true and that method takes the write lock itself.
        /// </summary>
        private void FaxSenderOnJobStatusUpdated(object sender, JobStatusEventArgs e)
        {
            _jobListLocker.EnterReadLock();
            SendingJob job = _jobList.FirstOrDefault(t => t.Id == e.JobId);
            _jobListLocker.ExitReadLock();
            if (job != null)
            {
                ProcessJobStatus(job, e.Status, e.Description, true);
            }
            else
            {
                _logger.WriteError("Can't find package for job " + e.JobId, null);
            }
        }

        #region GetServices
        /// <summary>
        /// Returns null for an unknown client id and logs the caller's label, so callers treat null
        /// as "skip".
        /// </summary>
        private ClientInfo GetClientInfo(int clientId, string forWhat)
        {
            ClientInfo clientInfo =
                _clientInfos.FirstOrDefault(t => t.ClientId == clientId);
            if (clientInfo == null) _logger.WriteInfo(forWhat + ": Client " + clientId + " is not found");
            return clientInfo;
        }
        /// <summary>
        /// Downloads a package's file and writes it into the task directory, then attaches the path
        /// to the job. It returns false if the client is unknown, every attempt fails, or the
        /// processor is stopping. Failed attempts are logged and separated by a 5-second wait, up
        /// to _sendAttempts tries.
        /// </summary>
        public bool GetFileToSend(SendingJob jobToSend)
        {
            SendingFile file = null;
            int sendAttempts = 0;
            while (sendAttempts < _sendAttempts)
            {
                sendAttempts++;

                ClientInfo clientInfo = GetClientInfo(jobToSend.ClientId, "GetFileToSend");
                if (clientInfo == null)
                    return false;

                try
                {
                    file = _dataAccess.GetFileToSend(clientInfo, jobToSend.PackageId).Result;
                    // This strips invalid path characters from the returned name before it is used
                    // to build the local path.
                    ValidFileName(file);
                }
                catch (Exception e)
                {
                    _logger.WriteError("APIServer GetFileToSend", e);
                    _processEvent.WaitOne(5 * 1000);
                    file = null;
                    if (!_isThreadWorking)
                        return false;
                    continue;
                }
                break;
            }

            if (file == null)
                return false;
            try
            {
                Directory.CreateDirectory(_taskDir);
            }
            catch (Exception e)
            {
                _logger.WriteError("Can't create task directory", e);
                // This replaces the field itself, so later downloads and SaveJobs' directory check
                // use the temp path from then on.
                _taskDir = Path.GetTempPath();
            }
            // The name is client id, base name, hex tick count and extension. For example, client
            // 7, "report.pdf" and tick 0x1A2B give "7_report_1A2B.pdf", which keeps repeated
            // downloads of the same name apart.
            string path =
                Path.Combine(_taskDir,
                    jobToSend.ClientId + "_" + Path.GetFileNameWithoutExtension(file.FileName) + "_" +
                    Environment.TickCount.ToString("X") + Path.GetExtension(file.FileName));
            File.WriteAllBytes(path, file.FileData);

            jobToSend.InitFile(path);
            return true;
        }
        #endregion

        /// <summary>
        /// Turns a fax job status into a package event and saves the event list, all under the
        /// event write lock. It returns true only when a new event was stored, which
        /// ProcessJobStatus uses to decide whether to log.
        /// </summary>
        private bool AddJobEvent(SendingJob job, JobStatus status, string description)
        {
            // Statuses without a mapping are stored as Error.
            SendingStatus sendStatus = SendingStatus.Error;
            switch (status)
            {
                case JobStatus.Wait:
                    sendStatus = SendingStatus.ReadyToSend;
                    break;
                case JobStatus.Processing:
                    sendStatus = SendingStatus.Sending;
                    break;
                case JobStatus.Completed:
                    sendStatus = SendingStatus.Delivered;
                    break;
            }
            _eventListLocker.EnterWriteLock();
            PackageEvent curEvent = _eventList.Where(t => t.ClientId == job.ClientId
                                                        && t.PackageId == job.PackageId)
                .OrderByDescending(t => t.EventTime).FirstOrDefault();
            // A new event is added only if the package has none yet, or if its status or its
            // description differs from the latest event.
            bool isAdded = curEvent == null || (curEvent.SendStatus != sendStatus || curEvent.Description != description);
            if (isAdded)
            {
                _eventList.Add(new PackageEvent
                {
                    ClientId = job.ClientId,
                    PackageId = job.PackageId,
                    SendStatus = sendStatus,
                    EventTime = DateTime.UtcNow,
                    Description = description
                });
                SaveEvents();
            }
            _eventListLocker.ExitWriteLock();
            return isAdded;
        }

        /// <summary>
        /// Applies a status to a job. Any status other than Processing ends the attempt: the job is
        /// either kept for a retry or marked processed. lockList must be false when the caller
        /// already holds the job write lock, as ProcessThreadProc does, because the lock is not
        /// recursive.
        /// </summary>
        private void ProcessJobStatus(SendingJob job, JobStatus status, string description, bool lockList)
        {
            job.Status = status;
            if (AddJobEvent(job, status, description))
            {
                _logger.WriteInfo($"{job.DocumentName} status: {status}; Attempts: {job.AttemptCount}");
            }

            bool processed = false;
            if (status != JobStatus.Processing)
            {
                job.FinishJob(status == JobStatus.Completed);

                if (lockList)
                {
                    _jobListLocker.EnterWriteLock();
                }
                // For example, with _sendAttempts at 3, a failure that leaves AttemptCount at 2
                // requeues the job, while one that leaves it at 3 ends it. The job stays in the
                // list until UpdateThreadProc reports its events.
                processed = status == JobStatus.Completed ||
                            job.AttemptCount >= _sendAttempts;
                if (!processed)
                {
                    job.InQueue();
                }
                SaveJobs();
                if (lockList)
                {
                    _jobListLocker.ExitWriteLock();
                }
            }

            // The local file is archived or deleted only once the job will not be sent again.
            if (processed)
            {
                ProcessFinishedFile(job.FilePath, false);
            }
        }

        /// <summary>
        /// Makes FileThreadProc poll the server now instead of waiting out its sleep interval.
        /// </summary>
        public void SignalUpdate()
        {
            _fileEvent.Set();
        }

        #region Send Methods

        /// <summary>
        /// Polling loop. Inside a sending window, it asks each client for items of type "Fax" and
        /// merges them into the job list under the write lock, then wakes ProcessThreadProc if any
        /// jobs exist. A failed or empty fetch leaves that client's jobs untouched.
        /// </summary>
        private void FileThreadProc()
        {
            while (_isThreadWorking)
            {
                if (CanSend())
                {
                    foreach (ClientInfo clientInfo in _clientInfos)
                    {
                        SendingItem[] itemsToSend;
                        try
                        {
                            itemsToSend = _dataAccess.GetItemsToSend(clientInfo, "Fax").Result;
                        }
                        catch (Exception e)
                        {
                            itemsToSend = null;
                            _logger.WriteError("APIServer GetItemsToSend", e);
                        }
                        if (itemsToSend != null && itemsToSend.Any())
                        {
                            _jobListLocker.EnterWriteLock();

                            int newJobsCount = 0;
                            // This drops the client's jobs that have no fax Id yet, meaning they
                            // were never handed to FaxService, when the server no longer lists
                            // their package. Jobs already submitted are kept.
                            bool needSaveJobs = _jobList.RemoveAll(t =>
                                   t.ClientId == clientInfo.ClientId && string.IsNullOrEmpty(t.Id)
                                   && itemsToSend.FirstOrDefault(s => s.PackageId == t.PackageId) == null
                                   ) > 0;
                            // Only fax destinations become jobs, and a package already in the list
                            // is matched, so a duplicate item does not create a second job.
                            foreach (SendingItem item in itemsToSend.Where(t => t.DestinationType == DestinationTypes.Fax))
                            {
                                SendingJob job = _jobList.FirstOrDefault(t =>
                                    t.ClientId == clientInfo.ClientId &&
                                    t.PackageId == item.PackageId);

                                if (job == null)
                                {
                                    newJobsCount++;
                                    _jobList.Add(new SendingJob(clientInfo.ClientId, item.PackageId, item.Destination, item.DestinationType));
                                    needSaveJobs = true;
                                }
                                else if (job.Destination != item.Destination || job.DestinationType != item.DestinationType)
                                {
                                    // A changed destination resets the existing job instead of
                                    // adding a new one.
                                    job.Reset(item.Destination, item.DestinationType);
                                    needSaveJobs = true;
                                }

                                // Leaving the item loop early still reaches the save and lock
                                // release below, so the lock is never left held.
                                if (!_isThreadWorking)
                                    break;
                            }
                            if (needSaveJobs)
                                SaveJobs();

                            // Read the shared data.
                            bool anyJobs = _jobList.Any();

                            // Release the writer lock.
                            _jobListLocker.ExitWriteLock();

                            if (!_isThreadWorking)
                                break;

                            if (anyJobs)
                            {
                                _processEvent.Set();
                            }

                            _logger.WriteInfo($"Added to send {newJobsCount} package(s) from client {clientInfo.ClientId}");
                        }

                    }
                }
                // Sleeps for _sleepInterval, or until SignalUpdate or Stop sets _fileEvent.
                _fileEvent.WaitOne(_sleepInterval);
            }
        }

        /// <summary>
        /// Removes every character found in Path.GetInvalidPathChars from the name, and logs the
        /// original once if any were dropped. For example, "a|b.pdf" becomes "ab.pdf".
        /// </summary>
        private void ValidFileName(SendingFile file)
        {
            char[] invalidPathChars = Path.GetInvalidPathChars();
            string newFileName = "";
            bool hasInvalidChars = false;
            foreach (char c in file.FileName)
            {
                if (!invalidPathChars.Contains(c))
                {
                    newFileName += c;
                }
                else
                {
                    hasInvalidChars = true;
                }
            }
            if (hasInvalidChars)
                _logger.WriteError("Bad file name - " + file.FileName, null);

            file.FileName = newFileName;
        }

        /// <summary>
        /// Sending loop. While inside a window, it connects to the fax service and closes jobs the
        /// service already sent. It submits as many waiting jobs as the outgoing queue allows,
        /// resets jobs stuck in Processing, and then sleeps briefly or for a minute depending on
        /// whether there was work.
        /// </summary>
        private void ProcessThreadProc()
        {
            while (_isThreadWorking)
            {
                if (CanSend())
                {
                    _faxSender.Connect();

                    _jobListLocker.EnterWriteLock();

                    // For example, with the default ten-minute interval and a current time of
                    // 10:00, only waiting jobs last tried before 09:50 are eligible.
                    DateTime timeLimit = DateTime.Now.AddMilliseconds(-_sendAttemptInterval);

                    // Jobs found in the service's sent archive are completed while the write lock
                    // is already held, hence lockList false.
                    List<SendingJob> archived = _faxSender.GetSent(_jobList);
                    foreach (SendingJob job in archived)
                    {
                        ProcessJobStatus(job, JobStatus.Completed, "status: " + JobStatus.Completed + " (Outgoing Archive)", false);
                    }
                    archived.Clear();

                    List<SendingJob> service_jobs =
                        _jobList.Where(t => t.Status == JobStatus.Wait && t.LastAttempt < timeLimit).ToList();

                    // The lock is released before queue checks and submission, so status callbacks
                    // and the file thread are not blocked meanwhile.
                    _jobListLocker.ExitWriteLock();
                    bool saveJobs = false;

                    int jobsAllow = _faxSender.CheckOutgoingQueue();
                    if (jobsAllow > 0)
                    {
                        string result = _faxSender.AddOutgoingJob(service_jobs, jobsAllow, this, out saveJobs);
                        // Jobs are saved only when submission reports a change and returns an
                        // empty result string.
                        saveJobs = saveJobs && string.IsNullOrEmpty(result);
                    }

                    _faxSender.Disconnect();

                    // check stale jobs

                    timeLimit = DateTime.Now.AddHours(-3);
                    // Only job fields change here, not the list, so a read lock is enough. A job
                    // in Processing whose last attempt is over three hours old is put back to
                    // Wait.
                    _jobListLocker.EnterReadLock();
                    foreach (SendingJob job in _jobList.Where(t => t.Status == JobStatus.Processing && t.LastAttempt < timeLimit))
                    {
                        _logger.WriteInfo($"Job {job.Id} reactivated, fax service haven't received status changing");
                        job.Status = JobStatus.Wait;
                        saveJobs = true;
                    }
                    if (saveJobs)
                    {
                        SaveJobs();
                    }
                    _jobListLocker.ExitReadLock();

                    // Polls again after 5 seconds while there are candidates or changes, otherwise
                    // after a minute; setting _processEvent wakes it sooner.
                    _processEvent.WaitOne(service_jobs.Any() || saveJobs ? (1000 * 5) : (1000 * 60));
                }
                else
                {
                    _processEvent.WaitOne(1000 * 60);
                }
            }
        }

        #endregion Send Methods

        #region Update Status Methods

        /// <summary>
        /// Upload loop. It takes the package of the first pending event and sends all of that
        /// package's events, except ReadyToSend, in time order. On success it removes them and any
        /// finished jobs for the package. It keeps going without pause while events remain, and
        /// waits a minute when the list is empty or the upload failed.
        /// </summary>
        private void UpdateThreadProc()
        {
            while (_isThreadWorking)
            {
                PackageEvent[] package = null;
                _eventListLocker.EnterWriteLock();
                PackageEvent oneEvent = _eventList.FirstOrDefault();
                if (oneEvent != null)
                    package = _eventList.Where(t => t.ClientId == oneEvent.ClientId && t.PackageId == oneEvent.PackageId).ToArray();
                _eventListLocker.ExitWriteLock();

                bool updateSuccess = false;
                if (package != null)
                {
                    try
                    {
                        SendingEvent[] sendingEvents = package.Where(t => t.SendStatus != SendingStatus.ReadyToSend)
                            .Select(t => new SendingEvent
                            {
                                SendStatus = t.SendStatus,
                                EventTime = t.EventTime,
                                Description = t.Description
                            })
                            .OrderBy(t => t.EventTime)
                            .ToArray();
                        // If only ReadyToSend events exist, nothing is sent, but the pass still
                        // counts as a success, so those events are dropped.
                        updateSuccess = !sendingEvents.Any();
                        if (!updateSuccess)
                        {
                            ClientInfo clientInfo = GetClientInfo(oneEvent.ClientId,
                                "AddSendingEvents");
                            if (clientInfo != null)
                            {
                                _logger.WriteInfo("Send Events for FaxPack_" + oneEvent.ClientId + "_" + oneEvent.PackageId +
                                                  " - " + string
                                                      .Join(",",
                                                          sendingEvents.Select(
                                                              t =>
                                                                  t.EventTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + t.SendStatus)
                                                              .ToArray()));
                                updateSuccess = _dataAccess.AddSendingEvents(clientInfo, oneEvent.PackageId, sendingEvents)
                                    .Result;

                            }
                            else
                            {
                                // Events of an unknown client are treated as delivered, so they
                                // are discarded instead of being retried forever.
                                updateSuccess = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.WriteError("APIServer AddSendingEvents", e);
                        updateSuccess = false;
                        // After a failure, this 5-second wait is followed by the 60-second wait
                        // below.
                        _updateEvent.WaitOne(5 * 1000);
                    }
                    if (updateSuccess)
                    {
                        _eventListLocker.EnterWriteLock();
                        foreach (PackageEvent thisevent in package)
                        {
                            _eventList.Remove(thisevent);
                        }
                        SaveEvents();
                        // Reused to mean "more events remain", so the loop skips the minute-long
                        // wait and continues with the next package.
                        updateSuccess = _eventList.Any();
                        _eventListLocker.ExitWriteLock();

                        _jobListLocker.EnterWriteLock();
                        // Finished jobs leave the list only here, after their package's events
                        // were reported, so a job's history is never lost before upload.
                        _jobList.RemoveAll(t => (t.Status == JobStatus.Completed || t.AttemptCount >= _sendAttempts) &&
                                                oneEvent.ClientId == t.ClientId && oneEvent.PackageId == t.PackageId);
                        _jobListLocker.ExitWriteLock();
                    }
                }
                if (!updateSuccess)
                    _updateEvent.WaitOne(1000 * 60);
            }
        }

        /// <summary>
        /// Moves a finished file into a folder named Delivered\yyyyMMdd when archiving is on and
        /// forceDelete is false; otherwise it deletes the file. Missing paths are ignored. It makes
        /// up to three tries, 100 ms apart, logging each failure, and then gives up silently.
        /// </summary>
        private void ProcessFinishedFile(string path, bool forceDelete)
        {
            if (string.IsNullOrEmpty(path))
                return;
            if (!File.Exists(path))
                return;

            _logger.WriteInfo("Try Archive File - " + Path.GetFileName(path));

            string fileName = null;
            string filePath = null;
            if (_keepDeliveredFilesDays != 0)
            {
                fileName = Path.GetFileName(path);
                filePath = Path.Combine(_archiveDir, DateTime.Now.ToString("yyyyMMdd"));
            }
            int tries = 0;
            while (tries < 3)
            {
                try
                {
                    tries++;

                    if (!forceDelete && _keepDeliveredFilesDays != 0)
                    {
                        Directory.CreateDirectory(_archiveDir);
                        Directory.CreateDirectory(filePath);
                        File.Move(path, Path.Combine(filePath, fileName));
                    }
                    else
                    {
                        File.Delete(path);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    // A read-only attribute is cleared so that the next try can move or delete the
                    // file.
                    if ((FileAttributes.ReadOnly & File.GetAttributes(path)) == FileAttributes.ReadOnly)
                        File.SetAttributes(path, FileAttributes.Normal);
                    _logger.WriteError("Archive File", e);
                    Thread.Sleep(100);
                    continue;
                }
                catch (IOException dirE)
                {
                    _logger.WriteError("Archive File", dirE);
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }
        }

        #endregion Update Status Methods

        #region Thread

        /// <summary>
        /// Jobs and events are loaded before any thread exists, so no lock is needed and the
        /// threads start from the persisted state. A second call while running does nothing.
        /// </summary>
        public void Start()
        {
            if (_isThreadWorking) return;

            LoadJobs();

            LoadEvents();

            _isThreadWorking = true;

            _processThread = new Thread(ProcessThreadProc);
            _processThread.Start();

            _updateThread = new Thread(UpdateThreadProc);
            _updateThread.Start();

            _fileThread = new Thread(FileThreadProc);
            _fileThread.Start();
        }

        /// <summary>
        /// Clears the loop flag, then sets every wake event so sleeping threads see the flag at
        /// once. It waits up to 10, 10 and 5 seconds for the threads, aborting any that are still
        /// running.
        /// </summary>
        public void Stop()
        {
            if (!_isThreadWorking) return;
            _isThreadWorking = false;
            _updateEvent.Set();
            _processEvent.Set();
            _fileEvent.Set();

            if (!_updateThread.Join(10 * 1000))
                _updateThread.Abort();
            _updateThread = null;
            if (!_processThread.Join(10 * 1000))
                _processThread.Abort();
            _processThread = null;

            if (!_fileThread.Join(5 * 1000))
                _fileThread.Abort();
            _fileThread = null;
        }

        #endregion Thread

        #region Save/Load Jobs
        /// <summary>
        /// Rewrites jobs.list from the whole list, truncating it. Every shown caller holds
        /// _jobListLocker. A write error is logged and gives false.
        /// </summary>
        public bool SaveJobs()
        {
            if (!Directory.Exists(_taskDir))
                Directory.CreateDirectory(_taskDir);

            XmlSerializer serializer = new XmlSerializer(typeof(List<SendingJob>));
            try
            {
                using (FileStream file = new FileStream(_jobsFile, FileMode.Create))
                {
                    serializer.Serialize(file, _jobList);
                }
            }
            catch (Exception e)
            {
                _logger.WriteError("Job saving", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the list with the jobs saved in jobs.list. FilePath is cleared, so a loaded job
        /// has no local file until InitFile sets one again. A file that cannot be deserialized is
        /// logged and leaves the list empty.
        /// </summary>
        public void LoadJobs()
        {
            _jobList.Clear();
            if (File.Exists(_jobsFile))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<SendingJob>));
                using (FileStream file = new FileStream(_jobsFile, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        List<SendingJob> temp = (List<SendingJob>)serializer.Deserialize(file);
                        foreach (SendingJob job in temp)
                        {
                            job.FilePath = null;
                            _jobList.Add(job);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.WriteError("Jobs loading", e);
                    }
                }
            }
        }
        #endregion Save/Load Jobs

        #region Save/Load Events
        /// <summary>
        /// Rewrites events.list from the whole list. Every shown caller holds the event write lock.
        /// A write error is logged and gives false.
        /// </summary>
        public bool SaveEvents()
        {
            if (!Directory.Exists(_taskDir))
                Directory.CreateDirectory(_taskDir);

            XmlSerializer serializer = new XmlSerializer(typeof(List<PackageEvent>));
            try
            {
                using (FileStream file = new FileStream(_eventsFile, FileMode.Create))
                {
                    serializer.Serialize(file, _eventList);
                }
            }
            catch (Exception e)
            {
                _logger.WriteError("Events saving", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the event list with the saved events, or leaves it empty if the file is absent
        /// or cannot be deserialized.
        /// </summary>
        public void LoadEvents()
        {
            _eventList.Clear();
            if (File.Exists(_eventsFile))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<PackageEvent>));
                using (FileStream file = new FileStream(_eventsFile, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        List<PackageEvent> temp =
                            (List<PackageEvent>)serializer.Deserialize(file);
                        foreach (PackageEvent packageEvent in temp)
                        {
                            _eventList.Add(packageEvent);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.WriteError("Events loading", e);
                    }
                }
            }
        }
        #endregion Save/Load Events
    }
}
