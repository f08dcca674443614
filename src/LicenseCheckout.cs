using System;

namespace WELBETOR.Activation
{
    /// <summary>
    /// A license currently checked out of the cloud pool together with the lease
    /// token and expiry.
    /// </summary>
    public class LicenseCheckout
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public byte[] LicenseData { get; set; }
        public uint LicenseId { get; set; }
        /// <summary>
        /// The lease token goes with the expiry; LeaseExpiry here is non-nullable, unlike on
        /// LicenseCloudEntity.
        /// </summary>
        public string LeaseToken { get; set; }
        public DateTimeOffset LeaseExpiry { get; set; }
    }
}
