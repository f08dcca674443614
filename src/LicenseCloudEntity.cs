/*
 * Holds one license record of the shared cloud pool, with the license bytes as Base64 text, and
 * derives the strings a list shows for it. IsCheckedOut picks between two presentations: with a
 * live lease, StatusIndicator and SecondaryInfo show a lock, the holder and the lease end;
 * otherwise they show the upload date, organization and estimated size.
 */
using System;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Represents a shared license in the cloud pool.
    /// </summary>
    public class LicenseCloudEntity
    {
        /// <summary>Organization / domain key.</summary>
        public string PartitionKey { get; set; }

        /// <summary>Machine identifier.</summary>
        public string RowKey { get; set; }

        /// <summary>Base64-encoded license data.</summary>
        public string LicenseData { get; set; }

        public string MachineName { get; set; }

        /// <summary>UTC time of upload.</summary>
        public DateTime ExtractedDate { get; set; }

        public uint LicenseId { get; set; }

        /// <summary>Lease state, e.g. "CheckedOut".</summary>
        public string State { get; set; }

        /// <summary>Machine currently holding the lease.</summary>
        public string CheckedOutMachine { get; set; }

        /// <summary>UTC time the lease expires.</summary>
        public DateTimeOffset? LeaseExpiry { get; set; }

        /// <summary>
        /// A State of CheckedOut alone is not enough: a missing expiry or one not later than the
        /// current UTC time counts as free, so the result can change between reads without the
        /// object changing.
        /// </summary>
        public bool IsCheckedOut => string.Equals(State, "CheckedOut", StringComparison.OrdinalIgnoreCase)
                                    && LeaseExpiry.HasValue
                                    && LeaseExpiry.Value > DateTimeOffset.UtcNow;

        public string DisplayName => string.Format(Loc.CloudLicenseDisplayName, LicenseId, MachineName);

        public string StatusIndicator => IsCheckedOut ? "🔒" : "☁\uFE0F";

        public string SecondaryInfo
        {
            get
            {
                // LeaseExpiry.Value below cannot throw, because IsCheckedOut has already required
                // HasValue.
                if (IsCheckedOut)
                    return "🔒 " + string.Format(Loc.CloudLicenseInUseSecondary, CheckedOutMachine, LeaseExpiry.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));

                return "📅 " + ExtractedDateFormatted + " • 👥 " + OrganizationDisplay + " • " + LicenseSize;
            }
        }

        public string ExtractedDateFormatted => ExtractedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        public string LicenseSize
        {
            get
            {
                if (string.IsNullOrEmpty(LicenseData)) return string.Empty;

                // Base64 encoding is ~33% larger than the raw binary: raw = base64 * 3/4
                double kilobytes = (LicenseData.Length * 3.0 / 4.0) / 1024.0;
                // For example, 2048 Base64 characters estimate 1536 bytes and show as 1.5 KB,
                // while 1000 characters estimate 750 bytes and show as 750 bytes; '=' padding is
                // counted too, so the figure is approximate.
                return kilobytes < 1.0
                    ? string.Format("{0} bytes", (int)(kilobytes * 1024.0))
                    : string.Format("{0:F1} KB", kilobytes);
            }
        }

        public string OrganizationDisplay => string.IsNullOrWhiteSpace(PartitionKey) ? "Unknown" : PartitionKey;
    }
}
