namespace DorraVio.ReportSender
{
    /// <summary>
    /// Status of a fax job
    /// </summary>
    public enum JobStatus
    {
        /// <summary>
        /// Waiting to be handed to the fax service
        /// </summary>
        Wait = 0,

        /// <summary>
        /// In the fax service
        /// </summary>
        Processing = 1,

        /// <summary>
        /// Delivered
        /// </summary>
        Completed = 2,

        /// <summary>
        /// The attempt failed
        /// </summary>
        Error = -1
    }
}
