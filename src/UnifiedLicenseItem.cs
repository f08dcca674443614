/*
 * View row that joins a locally installed key and a cloud license entry into one display item;
 * every display property checks the installed key first, then the cloud entry, then falls back to
 * a placeholder.
 */
namespace WELBETOR.Activation
{
    public class UnifiedLicenseItem
    {
        public KeyInfo InstalledLicense { get; set; }
        public LicenseCloudEntity CloudLicense { get; set; }

        public bool IsInstalled => InstalledLicense != null;
        public bool IsCloud => CloudLicense != null;
        /// <summary>
        /// Null-safe: when no key is installed, both flags read false.
        /// </summary>
        public bool IsLegacyKey => InstalledLicense?.IsLegacyKey ?? false;
        public bool IsBroken => InstalledLicense?.IsBroken ?? false;
        
        public string DisplayId
        {
            get
            {
                if (IsInstalled)
                    return InstalledLicense.StringId;
                if (IsCloud)
                    return CloudLicense.LicenseId.ToString("X8");
                return "Unknown";
            }
        }

        public string DisplayName
        {
            get
            {
                if (IsInstalled)
                {
                    var type = InstalledLicense.IsHardware ? Properties.Resources.KeyTypeHL : Properties.Resources.KeyTypeSL;
                    return $"{InstalledLicense.StringId} ({type})";
                }
                if (IsCloud)
                {
                    // The arguments go in the order id, then machine name; the localized template
                    // decides where each appears.
                    return $"🔑 " + string.Format(Loc.CloudLicenseDisplayName, CloudLicense.LicenseId, CloudLicense.MachineName);
                }
                return "Unknown";
            }
        }

        public string SecondaryInfo
        {
            get
            {
                if (IsInstalled)
                {
                    return $"📍 " + Properties.Resources.InstalledOnThisComputer;
                }
                if (IsCloud)
                {
                    // Cloud entries supply their own secondary text and status symbol.
                    return CloudLicense.SecondaryInfo;
                }
                return string.Empty;
            }
        }

        public string StatusIndicator
        {
            get
            {
                if (IsInstalled)
                    return "📍"; // Installed locally
                if (IsCloud)
                    return CloudLicense.StatusIndicator;
                return "❓";
            }
        }
    }
}
