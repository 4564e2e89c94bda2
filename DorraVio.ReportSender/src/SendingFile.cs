namespace DorraVio.ReportSender
{
    /// <summary>
    /// A package's file as the API server returns it
    /// </summary>
    public class SendingFile
    {
        public string FileName { get; set; }

        public byte[] FileData { get; set; }
    }
}
