/*
 * Writes each message as one console line: local time with milliseconds, a level tag, then the
 * text.
 */
using System;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// Writes time-stamped lines to standard output
    /// </summary>
    public class Logger
    {
        public void WriteInfo(string message)
        {
            Write("INFO", message);
        }

        public void WriteStatus(string message)
        {
            Write("STATUS", message);
        }

        public void WriteError(string message, Exception exception)
        {
            // A given exception is appended after a colon as its ToString text, which includes
            // type, message and stack trace.
            Write("ERROR", exception == null ? message : message + ": " + exception);
        }

        private void Write(string level, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message);
        }
    }
}
