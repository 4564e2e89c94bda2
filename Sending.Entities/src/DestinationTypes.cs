namespace Sending.Entities
{
    /// <summary>
    /// Destination types
    /// </summary>
    public enum DestinationTypes
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Fax
        /// </summary>
        Fax = 1,

        /// <summary>
        /// Email
        /// </summary>
        Email = 2,

        /// <summary>
        /// Human Resource Management (HRM) Service call
        /// </summary>
        HRMService = 3
    }
}
