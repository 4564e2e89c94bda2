// Stand-in for the Windows Fax Service and its COM API (FAXCOMEXLib), which these machines lack.
// It holds only the members that FaxService calls. Like the service, its outgoing queue and
// archive outlive a connection (one per process). Each submitted job is transmitted on its own
// thread after a short pause: the document is copied into the outbox folder (appSettings
// "FaxOutbox", else FaxOutbox under the temp path) and the job moves to the archive as completed;
// a recipient number with no digit fails and leaves the queue. Status changes are raised on that
// thread to the connected listeners only.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace FAXCOMEXLib
{
    public enum FAX_SERVER_EVENTS_TYPE_ENUM
    {
        fsetNONE = 0,
        fsetOUT_QUEUE = 2
    }

    public enum FAX_JOB_STATUS_ENUM
    {
        fjsINPROGRESS,
        fjsFAILED,
        fjsCOMPLETED
    }

    public delegate void IFaxServerNotify2_OnOutgoingJobChangedEventHandler(FaxServer pFaxServer, string bstrJobId, FaxJobStatus pJobStatus);

    public class FaxJobStatus
    {
        public FAX_JOB_STATUS_ENUM Status { get; internal set; }
    }

    public class FaxServer
    {
        private static readonly List<string> Queue = new List<string>();
        private static readonly List<string> Archive = new List<string>();
        private static readonly List<FaxServer> Listeners = new List<FaxServer>();
        private static long _lastJobId = DateTime.Now.Ticks;

        private bool _connected;

        public event IFaxServerNotify2_OnOutgoingJobChangedEventHandler OnOutgoingJobChanged;

        public FaxFolders Folders
        {
            get
            {
                CheckConnected();
                return new FaxFolders();
            }
        }

        /// <summary>
        /// The server name is ignored here and every instance shares this process's queue and
        /// archive, whereas the real Connect reaches the named machine, or the local one when the
        /// name is empty.
        /// </summary>
        public void Connect(string bstrServerName)
        {
            _connected = true;
        }

        public void Disconnect()
        {
            _connected = false;
            lock (Listeners) Listeners.Remove(this);
        }

        public void ListenToServerEvents(FAX_SERVER_EVENTS_TYPE_ENUM eventTypes)
        {
            CheckConnected();
            lock (Listeners)
            {
                Listeners.Remove(this);
                if ((eventTypes & FAX_SERVER_EVENTS_TYPE_ENUM.fsetOUT_QUEUE) != 0)
                    Listeners.Add(this);
            }
        }

        private void CheckConnected()
        {
            if (!_connected)
                throw new InvalidOperationException("Not connected to the fax server");
        }

        internal string Submit(string body, string faxNumber)
        {
            CheckConnected();
            byte[] document = File.ReadAllBytes(body);
            string jobId = Interlocked.Increment(ref _lastJobId).ToString("X");
            lock (Queue) Queue.Add(jobId);
            new Thread(() => Transmit(jobId, Path.GetFileName(body), document, faxNumber)) { IsBackground = true }.Start();
            return jobId;
        }

        private static void Transmit(string jobId, string fileName, byte[] document, string faxNumber)
        {
            Thread.Sleep(500);
            Raise(jobId, FAX_JOB_STATUS_ENUM.fjsINPROGRESS);
            bool sent = faxNumber.Any(char.IsDigit);
            if (sent)
            {
                string outbox = ConfigurationManager.AppSettings["FaxOutbox"];
                if (string.IsNullOrEmpty(outbox))
                    outbox = Path.Combine(Path.GetTempPath(), "FaxOutbox");
                Directory.CreateDirectory(outbox);
                File.WriteAllBytes(Path.Combine(outbox, fileName), document);
            }
            lock (Queue) Queue.Remove(jobId);
            if (sent)
                lock (Archive) Archive.Add(jobId);
            Raise(jobId, sent ? FAX_JOB_STATUS_ENUM.fjsCOMPLETED : FAX_JOB_STATUS_ENUM.fjsFAILED);
        }

        private static void Raise(string jobId, FAX_JOB_STATUS_ENUM status)
        {
            FaxServer[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (FaxServer listener in listeners)
                listener.OnOutgoingJobChanged?.Invoke(listener, jobId, new FaxJobStatus { Status = status });
        }

        internal static int QueueCount()
        {
            lock (Queue) return Queue.Count;
        }

        internal static string[] ArchiveIds()
        {
            lock (Archive) return Archive.ToArray();
        }
    }

    public class FaxFolders
    {
        public FaxOutgoingQueue OutgoingQueue { get; } = new FaxOutgoingQueue();

        public FaxOutgoingArchive OutgoingArchive { get; } = new FaxOutgoingArchive();
    }

    public class FaxOutgoingQueue
    {
        public FaxOutgoingJobs GetJobs()
        {
            return new FaxOutgoingJobs { Count = FaxServer.QueueCount() };
        }
    }

    public class FaxOutgoingJobs
    {
        public int Count { get; internal set; }
    }

    public class FaxOutgoingArchive
    {
        /// <summary>
        /// The prefetch size is ignored here. In the real API it only sets how many messages each
        /// round trip fetches, and the iterator still walks the whole archive.
        /// </summary>
        public FaxOutgoingMessageIterator GetMessages(int lPrefetchSize)
        {
            return new FaxOutgoingMessageIterator(FaxServer.ArchiveIds());
        }
    }

    public class FaxOutgoingMessageIterator
    {
        private readonly string[] _ids;
        private int _position;

        internal FaxOutgoingMessageIterator(string[] ids)
        {
            _ids = ids;
        }

        public bool AtEOF => _position >= _ids.Length;

        public FaxOutgoingMessage Message => new FaxOutgoingMessage { Id = _ids[_position] };

        public void MoveFirst()
        {
            _position = 0;
        }

        public void MoveNext()
        {
            _position++;
        }
    }

    public class FaxOutgoingMessage
    {
        public string Id { get; internal set; }
    }

    public class FaxDocument
    {
        public string Body { get; set; }

        public string DocumentName { get; set; }

        public FaxRecipients Recipients { get; } = new FaxRecipients();

        /// <summary>
        /// Returns the ids of the fax jobs created, one for each recipient.
        /// </summary>
        public object ConnectedSubmit(FaxServer pFaxServer)
        {
            return Recipients.Numbers.Select(t => pFaxServer.Submit(Body, t)).ToArray();
        }
    }

    public class FaxRecipients
    {
        internal readonly List<string> Numbers = new List<string>();

        /// <summary>
        /// The recipient name is dropped and nothing is returned, whereas the real Add keeps the
        /// name on the FaxRecipient object it returns.
        /// </summary>
        public void Add(string bstrFaxNumber, string bstrRecipientName = "")
        {
            Numbers.Add(bstrFaxNumber);
        }
    }
}
