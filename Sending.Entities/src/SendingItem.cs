namespace Sending.Entities
{
    /// <summary>
    /// Sending item
    /// </summary>
    public class SendingItem
    {
        /// <summary>
        /// Package Id
        /// </summary>
        public long PackageId { get; set; }


        /// <summary>
        /// Destination type (e-mail, fax, webservice, etc)
        /// </summary>
        public DestinationTypes DestinationType { get; set; }

        /// <summary>
        /// Destination
        /// </summary>
        public string Destination { get; set; }
    }
}
