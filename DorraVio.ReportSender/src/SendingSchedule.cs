using System;

namespace DorraVio.ReportSender
{
    /// <summary>
    /// A window of the day in which sending is allowed
    /// </summary>
    public class SendingSchedule
    {
        public TimeSpan Start { get; set; }

        public TimeSpan Stop { get; set; }
    }
}
