using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

using DorraVio.ReportSender;
using Sending.Entities;
using Xunit;

namespace ReportSender.Tests
{
    /// <summary>
    /// SenderProcessor as the program joins it: DataAccess against the stand-in API server on a
    /// loopback port, FaxService over the fax stand-in, each test with its own folders.
    /// </summary>
    public class SenderProcessorTests : IDisposable
    {
        private readonly string _apiDir = NewDir();
        private readonly string _dataPath = NewDir();
        private readonly ApiServer.ApiServer _api;
        private readonly List<ClientInfo> _clients;
        private SenderProcessor _processor;

        public SenderProcessorTests()
        {
            // Binding port 0 lets the system pick a free loopback port. The listener is stopped at
            // once so that the API server can listen on that port.
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _api = new ApiServer.ApiServer(prefix, _apiDir);
            _api.Start();
            _clients = new List<ClientInfo> { new ClientInfo { ClientId = 1, BaseAddress = prefix } };
            File.WriteAllText(Path.Combine(_apiDir, "report.txt"), "report");
            // Package 1 is a fax and package 2 an email, and both use report.txt.
            // FileThread_PicksUpFaxPackages expects only the fax to become a job.
            Packages("1;Fax;555 0101;report.txt", "2;Email;a@b.c;report.txt");
        }

        public void Dispose()
        {
            // The processor is stopped first, while the API server it reports to is still
            // listening.
            _processor?.Stop();
            _api.Stop();
        }

        private static string NewDir()
        {
            // The N format gives 32 hex digits with no dashes, so each test instance works in its
            // own folders.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ReportSenderTests", Guid.NewGuid().ToString("N"))).FullName;
        }

        private void Packages(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(_apiDir, "packages.txt"), lines);
        }

        private SenderProcessor Processor(params string[] settings)
        {
            // SendAttemptInterval 0 lets a failed job be retried at once, and
            // KeepDeliveredFilesDays 1 keeps delivered files in the Delivered folder. Tests can
            // override any of these.
            NameValueCollection configs = new NameValueCollection
            {
                { "DataPath", _dataPath }, { "SendAttemptInterval", "0" }, { "KeepDeliveredFilesDays", "1" }
            };
            // Each argument has the form name=value, for example "SendAttempts=5" gives key
            // SendAttempts and value 5. The value is the text between the first '=' and any second
            // one, and it replaces a default of the same name.
            foreach (string setting in settings)
                configs[setting.Split('=')[0]] = setting.Split('=')[1];
            // Only one processor runs at a time. The previous one is stopped before it is
            // replaced, and Dispose stops whichever is left.
            _processor?.Stop();
            return _processor = new SenderProcessor(_clients, new DataAccess(), configs, new Logger());
        }

        private void Start(params string[] settings)
        {
            Processor(settings).Start();
        }

        private static void Save<T>(string path, List<T> list)
        {
            // Writes the XML list form that Read parses, so a test can seed jobs.list or
            // events.list before Start and rely on the processor picking them up.
            using (FileStream file = File.Create(path))
                new XmlSerializer(typeof(List<T>)).Serialize(file, list);
        }

        private static List<T> Read<T>(string path)
        {
            // Tries up to 50 times, 50 ms apart (about 2.5 s), because the processor may be
            // rewriting the file. A missing file, or one that never parses in that time, gives an
            // empty list.
            for (int i = 0; i < 50 && File.Exists(path); i++)
            {
                try
                {
                    // The ReadWrite and Delete sharing flags let the test open the file while the
                    // processor holds it open or replaces it.
                    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(file);
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                }
            }
            return new List<T>();
        }

        private List<SendingJob> Jobs() => Read<SendingJob>(Path.Combine(_dataPath, "jobs.list"));

        private List<PackageEvent> Events() => Read<PackageEvent>(Path.Combine(_dataPath, "events.list"));

        private string ReportedEvents()
        {
            string path = Path.Combine(_apiDir, "events.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Polls every 100 ms and fails the test through Assert once the limit, 15 s by default,
        /// has passed with the condition still false.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < limit, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Delivered files are expected in a subfolder of Delivered named by today's date as
        /// yyyyMMdd.
        /// </summary>
        private string Archived() => Path.Combine(_dataPath, "Delivered", DateTime.Now.ToString("yyyyMMdd"));

        [Fact]
        public void StartStop_NextRunResumesSavedJobsAndEvents()
        {
            Packages("1;Fax;no number;report.txt");
            Start("SendAttempts=5");
            WaitFor(() => Jobs().Any(t => t.AttemptCount == 1) && Events().Any(t => t.SendStatus == SendingStatus.Error));
            _processor.Stop();
            // The first run reported nothing to the API server, so the report the second run makes
            // has to come from events saved before Stop.
            Assert.Equal("", ReportedEvents());

            Start("SendAttempts=5");
            WaitFor(() => ReportedEvents().Contains("\"SendStatus\":-1"));
            WaitFor(() => Jobs().Single().AttemptCount != 1);
            // AttemptCount carries on from the saved 1 to 2 rather than restarting. SendAttempts 5
            // leaves room for more tries.
            Assert.Equal(2, Jobs().Single().AttemptCount);
        }

        [Fact]
        public void Schedule_OutsideEveryWindowNothingIsFetched()
        {
            // The window starts one hour from now and ends two hours from now, both on whole
            // hours, so the current time lies outside it. At 14:20, for example, the window is
            // 15:00-16:00.
            Start($"SendingSchedule={DateTime.Now.AddHours(1):HH}:00-{DateTime.Now.AddHours(2):HH}:00");
            _processor.SignalUpdate();
            // If jobs.list still does not exist after 1.5 s, even after SignalUpdate, nothing was
            // fetched.
            Thread.Sleep(1500);
            Assert.False(File.Exists(Path.Combine(_dataPath, "jobs.list")));
        }

        [Fact]
        public void FileThread_PicksUpFaxPackages()
        {
            Start();
            WaitFor(() => Jobs().Any());
            SendingJob job = Jobs().Single();
            Assert.Equal(1, job.PackageId);
            Assert.Equal("555 0101", job.Destination);
        }

        [Fact]
        public void GetFileToSend_WritesUniqueFileUnderDataPath_UnknownClientFails()
        {
            SenderProcessor processor = Processor();
            SendingJob job = new SendingJob(1, 1, "555 0101", DestinationTypes.Fax);
            // Client 1's file is fetched from the API server and written into DataPath under a
            // name that starts with the client id and the file's base name. Client 7 is not among
            // the configured clients, so that call returns false.
            Assert.True(processor.GetFileToSend(job));
            Assert.Equal(_dataPath, Path.GetDirectoryName(job.FilePath));
            Assert.StartsWith("1_report_", Path.GetFileName(job.FilePath));
            Assert.Equal("report", File.ReadAllText(job.FilePath));

            Assert.False(processor.GetFileToSend(new SendingJob(7, 1, "555 0101", DestinationTypes.Fax)));
        }

        [Fact]
        public void FaxService_SendsWithinTheOutgoingQueueRoom()
        {
            // QueueSize 1 gives the outgoing queue room for one job.
            FaxService fax = new FaxService(new NameValueCollection { { "QueueSize", "1" } }, new Logger());
            List<JobStatusEventArgs> updates = new List<JobStatusEventArgs>();
            fax.JobStatusUpdated += (sender, e) => { lock (updates) updates.Add(e); };
            fax.Connect();
            WaitFor(() => fax.CheckOutgoingQueue() == 1);
            List<SendingJob> jobs = new List<SendingJob>
            {
                new SendingJob(1, 1, "555 0101", DestinationTypes.Fax), new SendingJob(1, 1, "555 0102", DestinationTypes.Fax)
            };

            // With room for one job, only jobs[0] is submitted and jobs[1] keeps a null Id.
            // jobs[0] has no file yet, so AddOutgoingJob first downloads it through the processor.
            Assert.Null(fax.AddOutgoingJob(jobs, fax.CheckOutgoingQueue(), Processor(), out bool saveJobs));
            Assert.True(saveJobs);
            Assert.Equal(JobStatus.Processing, jobs[0].Status);
            Assert.Null(jobs[1].Id);
            // The submitted job now fills the one-place queue, so 1 - 1 gives 0.
            Assert.Equal(0, fax.CheckOutgoingQueue());

            WaitFor(() => { lock (updates) return updates.Any(t => t.JobId == jobs[0].Id && t.Status == JobStatus.Completed); });
            Assert.Equal("report", File.ReadAllText(Path.Combine(Path.GetTempPath(), "FaxOutbox", Path.GetFileName(jobs[0].FilePath))));
            Assert.Equal(jobs[0], fax.GetSent(jobs).Single());
            fax.Disconnect();
        }

        [Fact]
        public void FaxStatus_DeliveredIsArchived_FailedIsRetriedUntilSendAttempts()
        {
            // Package 2's number has no digit, so every attempt fails. With SendAttempts 2 and no
            // retry interval, it should stop at two attempts with status Error and two Error
            // events.
            Packages("1;Fax;555 0101;report.txt", "2;Fax;no number;report.txt");
            Start("SendAttempts=2");
            WaitFor(() => Jobs().Any(t => t.PackageId == 1 && t.Status == JobStatus.Completed)
                          && Jobs().Any(t => t.PackageId == 2 && t.AttemptCount == 2));
            Assert.Equal(JobStatus.Error, Jobs().Single(t => t.PackageId == 2).Status);
            Assert.Contains(Events(), t => t.PackageId == 1 && t.SendStatus == SendingStatus.Delivered);
            Assert.Equal(2, Events().Count(t => t.PackageId == 2 && t.SendStatus == SendingStatus.Error));
            // Two files are expected in today's Delivered folder once both jobs are finished.
            WaitFor(() => Directory.GetFiles(Archived()).Length == 2);
        }

        [Fact]
        public void JobEvent_NewStatusWithTheSameDescriptionIsRecorded()
        {
            SenderProcessor processor = Processor();
            // AddJobEvent is private, so it is called by reflection; renaming it or changing its
            // parameters breaks this test.
            MethodInfo addJobEvent = typeof(SenderProcessor).GetMethod("AddJobEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            SendingJob job = new SendingJob(1, 1, "555 0101", DestinationTypes.Fax);
            addJobEvent.Invoke(processor, new object[] { job, JobStatus.Processing, "" });
            addJobEvent.Invoke(processor, new object[] { job, JobStatus.Completed, "" });
            // The two calls give the same empty description but different statuses, and the later
            // Completed one must still be recorded, as Delivered in events.list.
            Assert.Equal(SendingStatus.Delivered, Events().Last().SendStatus);
        }

        [Fact]
        public void UnwritableJobsFile_IsLoggedAndTheFaxIsStillSent()
        {
            // A folder named jobs.list makes writing the jobs file fail. The fax must still go out
            // and its Delivered event must be saved.
            Directory.CreateDirectory(Path.Combine(_dataPath, "jobs.list"));
            Start();
            WaitFor(() => Events().Any(t => t.SendStatus == SendingStatus.Delivered));
        }

        [Fact]
        public void UpdateThread_ReportsSavedEventsToTheApiServer()
        {
            // Seeds two events, package 5 as Delivered and package 6 as ReadyToSend. The test
            // expects events.list to empty, with only package 5 reaching the API server.
            Save(Path.Combine(_dataPath, "events.list"), new List<PackageEvent>
            {
                new PackageEvent { ClientId = 1, PackageId = 5, SendStatus = SendingStatus.Delivered, EventTime = DateTime.UtcNow, Description = "sent" },
                new PackageEvent { ClientId = 1, PackageId = 6, SendStatus = SendingStatus.ReadyToSend, EventTime = DateTime.UtcNow }
            });
            // With no packages, this run only has saved events to report.
            Packages();
            Start();
            WaitFor(() => !Events().Any());
            // The Delivered event of package 5 appears in the posted JSON with SendStatus 3.
            Assert.Contains("{\"PackageId\":5,\"Events\":[{\"SendStatus\":3,", ReportedEvents());
            Assert.DoesNotContain("\"PackageId\":6", ReportedEvents());
        }

        [Fact]
        public void SignalUpdate_LooksForPackagesAtOnce()
        {
            Packages();
            Start();
            // The first fetch has found nothing, and packages appear only after it. The 5 s limit
            // shows that SignalUpdate picks them up rather than the timed wait, whose default is 5
            // minutes.
            Thread.Sleep(1000);
            Packages("1;Fax;555 0101;report.txt");
            _processor.SignalUpdate();
            WaitFor(() => Jobs().Any(), 5);
        }

        [Fact]
        public void Settings_FallBackToDefaults()
        {
            SenderProcessor processor = new SenderProcessor(_clients, new DataAccess(), new NameValueCollection
            {
                { "SleepTimeInterval", "1000" }, { "SendAttempts", "11" }, { "SendAttemptInterval", "-1" }
            }, new Logger());
            // Private fields are read by reflection, so renaming them breaks this test.
            // SleepTimeInterval 1000, SendAttempts 11 and SendAttemptInterval -1 are all replaced
            // by defaults of 5 minutes, 3 attempts and 10 minutes. A missing
            // KeepDeliveredFilesDays gives 0, and a missing DataPath gives a folder under the temp
            // path.
            object Field(string name) => typeof(SenderProcessor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(processor);
            Assert.Equal(1000 * 60 * 5, Field("_sleepInterval"));
            Assert.Equal(3, Field("_sendAttempts"));
            Assert.Equal(1000 * 60 * 10, Field("_sendAttemptInterval"));
            Assert.Equal(0, Field("_keepDeliveredFilesDays"));
            Assert.Equal(Path.Combine(Path.GetTempPath(), "DorraVio.ReportSender"), Field("_taskDir"));
        }

        [Fact]
        public void Schedule_WindowAcrossMidnightAllowsSending()
        {
            // The window starts three minutes from now and stops two minutes from now, so it runs
            // across midnight for almost the whole day and includes the current time. At 10:00,
            // for example, the window is 10:03-10:02.
            Start($"SendingSchedule={DateTime.Now.AddMinutes(3):HH:mm}-{DateTime.Now.AddMinutes(2):HH:mm}");
            WaitFor(() => Jobs().Any());
        }

        [Fact]
        public void FileThread_ResetsChangedDestination_DropsUnlistedJobsNotInTheFaxService()
        {
            // Package 1 is saved with an old destination and 3 failed attempts. Package 8 is
            // neither listed by the API server nor in the fax service. Package 9 is not listed but
            // is Processing as F9. Package 1 should be reset to the listed number, package 8
            // dropped and package 9 kept.
            Save(Path.Combine(_dataPath, "jobs.list"), new List<SendingJob>
            {
                new SendingJob(1, 1, "old", DestinationTypes.Fax) { Status = JobStatus.Error, AttemptCount = 3, LastAttempt = DateTime.Now },
                new SendingJob(1, 8, "555 0108", DestinationTypes.Fax),
                new SendingJob(1, 9, "555 0109", DestinationTypes.Fax) { Id = "F9", Status = JobStatus.Processing, LastAttempt = DateTime.Now }
            });
            Start();
            WaitFor(() => Jobs().Count == 2);
            Assert.Equal("555 0101", Jobs().Single(t => t.PackageId == 1).Destination);
            Assert.Equal("F9", Jobs().Single(t => t.PackageId == 9).Id);
        }

        [Fact]
        public void FinishedFile_IsDeletedWhenKeepDeliveredFilesDaysIsZero()
        {
            // With KeepDeliveredFilesDays 0, the delivered job's downloaded file, named 1_report_
            // and so on, should be deleted, and no Delivered folder made for today.
            Start("KeepDeliveredFilesDays=0");
            WaitFor(() => Jobs().Any(t => t.Status == JobStatus.Completed));
            WaitFor(() => !Directory.GetFiles(_dataPath, "1_report_*").Any());
            Assert.False(Directory.Exists(Archived()));
        }
    }
}
