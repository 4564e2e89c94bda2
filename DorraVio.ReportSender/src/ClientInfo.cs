namespace DorraVio.ReportSender
{
    /// <summary>
    /// A client and its API server
    /// </summary>
    public class ClientInfo
    {
        public int ClientId { get; set; }

        /// <summary>
        /// Base address of the client's API server, for example "http://127.0.0.1:5080/"
        /// </summary>
        public string BaseAddress { get; set; }
    }
}
