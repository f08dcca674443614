/*
 * Supplies each user-visible message as a static read-only property that resolves its resource key
 * through the shared Get helper. Nothing is cached: every read does a fresh resource lookup, so
 * the text follows whatever UI culture is current at that moment. Several entries are composite
 * format strings with numbered placeholders that callers fill with string.Format. A translation
 * that refers to a higher placeholder index than the caller supplies makes string.Format throw a
 * FormatException, so translated resources must keep the same placeholders as the English
 * fallback.
 */
using WELBETOR.Activation.Properties;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Localized user-visible strings, backed by the main app's Resources.resx.
    /// </summary>
    public static class Loc
    {
        // Falls back to the English literal if the resource is missing, which
        // keeps the app functional even if a key is accidentally removed.
        private static string Get(string key, string fallback)
        {
            // The single-argument GetString uses the current UI culture, falls back through parent
            // cultures to the neutral resources, and returns null when the key exists nowhere.
            string value = Properties.Resources.ResourceManager.GetString(key);
            // IsNullOrEmpty catches both a missing key (null) and a key present with an empty
            // value, so a blank translation also shows the English text rather than an empty
            // message.
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Each property passes its resource key as a literal; if the key and the resource name
        /// drift apart, that message silently switches to the fallback text instead of failing.
        /// </summary>
        public static string SelectCloudLicense => Get("SelectCloudLicense", "Please select a license from the cloud list.");
        public static string UploadCloudEmailRequired => Get("UploadCloudEmailRequired", "Please enter a valid work email first - use the email field above the license list, or the Contact Information section in the license transfer window.");
        public static string SelectInstalledLicense => Get("SelectInstalledLicense", "Please select an installed license from the list.");
        public static string SelectCloudLicenseFromList => Get("SelectCloudLicenseFromList", "Please select a cloud license from the list.");
        public static string NoLicenseSelectedTitle => Get("NoLicenseSelectedTitle", "No License Selected");
        public static string LicenseInUseTitle => Get("LicenseInUseTitle", "License In Use");
        /// <summary>
        /// Takes one argument as {0}; showing it without string.Format would display the literal
        /// placeholder.
        /// </summary>
        public static string LicenseInUseMessage => Get("LicenseInUseMessage", "This license is currently being transferred to {0}. Please try again later.");
        public static string UploadEmailRequiredMessage => Get("UploadEmailRequiredMessage", "Please enter a valid email address before uploading licenses to the cloud.");
        public static string ValidEmailRequiredTitle => Get("ValidEmailRequiredTitle", "Valid Email Required");
        /// <summary>
        /// The four ApiError texts and the three HealthCheckError texts cover the same network,
        /// unauthorized and server categories; the HealthCheck variants also tell the user that the
        /// license stayed on this machine.
        /// </summary>
        public static string ApiErrorNetwork => Get("ApiErrorNetwork", "Cannot reach the license service. Check your internet connection and firewall/proxy settings, then try again.");
        public static string ApiErrorUnauthorized => Get("ApiErrorUnauthorized", "The license service rejected the request (unauthorized). Please contact support - the application configuration may be outdated.");
        public static string ApiErrorServerError => Get("ApiErrorServerError", "The license service is temporarily unavailable. Please try again in a few minutes.");
        public static string ApiErrorLicenseNotFound => Get("ApiErrorLicenseNotFound", "The license is no longer available in the cloud pool. It may have been transferred to another computer.");
        public static string HealthCheckErrorNetwork => Get("HealthCheckErrorNetwork", "The license cloud service is currently unreachable. The license has not been detached from this machine. Please check your connection and try again.");
        public static string HealthCheckErrorServerError => Get("HealthCheckErrorServerError", "The license cloud service is temporarily unavailable. The license has not been detached from this machine. Please try again in a few minutes.");
        public static string HealthCheckErrorUnauthorized => Get("HealthCheckErrorUnauthorized", "Access to the license cloud service was denied. The license has not been detached from this machine. Please check your API key configuration and try again.");
        /// <summary>
        /// Filled by LicenseCloudEntity.SecondaryInfo, with the holding machine as {0} and the
        /// lease expiry, already formatted as local yyyy-MM-dd HH:mm, as {1}.
        /// </summary>
        public static string CloudLicenseInUseSecondary => Get("CloudLicenseInUseSecondary", "In use on {0} until {1}");
        /// <summary>
        /// Filled by LicenseCloudEntity.DisplayName, with LicenseId as {0} and MachineName as {1};
        /// a null MachineName simply formats as empty text.
        /// </summary>
        public static string CloudLicenseDisplayName => Get("CloudLicenseDisplayName", "License {0} from {1}");
        /// <summary>
        /// Takes the license as {0} and the time the backup was saved as {1}.
        /// </summary>
        public static string BackupRecoveryPrompt => Get("BackupRecoveryPrompt", "An unfinished license transfer was found on this computer (license {0}, saved {1}). Do you want to restore the license to this computer now?");
        public static string BackupRecoveryTitle => Get("BackupRecoveryTitle", "Unfinished License Transfer");
        public static string BackupRestoreSuccess => Get("BackupRestoreSuccess", "License {0} was restored to this computer.");
        /// <summary>
        /// Takes the error text as {0} and the backup file path as {1}; the \n escapes put line
        /// breaks into the fallback, while a resource value carries its own line breaks.
        /// </summary>
        public static string BackupRestoreFailed => Get("BackupRestoreFailed", "Failed to restore the license: {0}\n\nThe backup file was kept at:\n{1}");
        public static string DiagnosticsSaved => Get("DiagnosticsSaved", "Diagnostics saved to:\n{0}\n\nPlease send this file to support.");
        public static string DiagnosticsExportFailed => Get("DiagnosticsExportFailed", "Failed to export diagnostics: {0}");
        public static string ExportDiagnosticsTitle => Get("ExportDiagnosticsTitle", "Export diagnostics");
        public static string ExportDiagnosticsToolTip => Get("ExportDiagnosticsToolTip", "Save logs and system information to a file you can send to support");
        /// <summary>
        /// Of the RestoreError texts, the first two take no argument, ConnectionFailed expects the
        /// server URL as {0}, and Failed expects the error detail as {0}.
        /// </summary>
        public static string RestoreErrorServerUrlMissing => Get("RestoreErrorServerUrlMissing", "ServerUrl is not configured. Please check the App.config file.");
        public static string RestoreErrorInvalidParameters => Get("RestoreErrorInvalidParameters", "Invalid parameters for restoration. Please check the configuration.");
        public static string RestoreErrorConnectionFailed => Get("RestoreErrorConnectionFailed", "Connection to Guardant Station failed (ServerUrl: {0}). Please check that Guardant Station is running and reachable.");
        public static string RestoreErrorFailed => Get("RestoreErrorFailed", "Restore failed: {0}");
        public static string ReturnToPoolMenu => Get("ReturnToPoolMenu", "Return to cloud pool");
        public static string DomainConfirmTitle => Get("DomainConfirmTitle", "Confirm License Sharing");
        /// <summary>
        /// {0} is the domain the license will be shared with.
        /// </summary>
        public static string DomainConfirmMessage => Get("DomainConfirmMessage", "You are about to upload a license to the shared cloud pool for '{0}'. Every user at this domain will be able to see and apply this license. Continue?");
        public static string LicenseBannedMessage => Get("LicenseBannedMessage", "This license has been blocked by the vendor and cannot be transferred. Please contact support.");
        public static string RemoteInstallTitle => Get("RemoteInstallTitle", "Install License on Remote Computer");
        public static string RemoteInstallPrompt => Get("RemoteInstallPrompt", "Enter the host name or IP address of the target computer (Guardant Control Center must be running there):");
        public static string RemoteInstallSuccess => Get("RemoteInstallSuccess", "License was installed on {0}.");
        public static string RemoteInstallFailed => Get("RemoteInstallFailed", "Remote installation failed: {0}");
        public static string AnotherComputer => Get("AnotherComputer", "another computer");
        public static string SelectRecipientFingerprintTitle => Get("SelectRecipientFingerprintTitle", "Select recipient fingerprint file (from Step 1 on target machine)");
        public static string SaveRecipientFileTitle => Get("SaveRecipientFileTitle", "Save recipient rehost license file");
        /// <summary>
        /// The offline rehost texts differ in argument count: Success, FailedRestored and
        /// BackupSaved take one, NoBackup takes none, and Critical takes three ({0}, {1}, {2}), so
        /// each needs its own string.Format call.
        /// </summary>
        public static string OfflineRehostSuccess => Get("OfflineRehostSuccess", "Transfer file created:\n{0}\n\nNext step: copy this file to the NEW computer and apply it there (step 3). The license is no longer active on this computer.");
        public static string OfflineRehostFailedRestored => Get("OfflineRehostFailedRestored", "The transfer file could not be created. The license was automatically restored on this computer - nothing was lost.\n\nTry again. If it still fails, contact support.\n\nTechnical detail: {0}");
        public static string OfflineRehostBackupSaved => Get("OfflineRehostBackupSaved", "Your license is safe in a backup file:\n{0}\n\nDo not delete this file!");
        public static string OfflineRehostNoBackup => Get("OfflineRehostNoBackup", "No backup file was found. Please contact support.");
        public static string OfflineRehostCritical => Get("OfflineRehostCritical", "The transfer file could not be created AND the license could not be restored automatically. {0}\n\nTo recover: restart License Manager on THIS computer - you will be asked to restore the license. Otherwise contact support.\n\nTechnical details: {1} / {2}");
        /// <summary>
        /// The numbered steps and blank lines come from \n in the fallback text, so a message box
        /// shows the list without extra layout.
        /// </summary>
        public static string OfflineExtractFailed => Get("OfflineExtractFailed", "The license could not be extracted.\n\nWhat to try:\n1. Close other WELBETOR applications and try again.\n2. Restart this computer and try again.\n3. If it still fails, contact support.\n\nTechnical detail: {0}");
        public static string SerialNumberInvalidFormat => Get("SerialNumberInvalidFormat", "The serial number format is not valid. Please check the serial number and try again.");
        public static string ActivationServerUnreachable => Get("ActivationServerUnreachable", "The license server is currently unreachable. Please check your internet connection and firewall/proxy settings and try again.");
        public static string RehostEmailHint => Get("RehostEmailHint", "Enter the work email used in your organization to see the licenses shared with you:");
        public static string RehostEnterEmailMessage => Get("RehostEnterEmailMessage", "Enter your email above to see the licenses shared with your organization.");
        public static string ExportDiagnosticsOffer => Get("ExportDiagnosticsOffer", "Do you want to export diagnostics now? You can send the file to support.");
        /// <summary>
        /// DiagnosticsCopied has no placeholder, while DiagnosticsCopyFailed takes the failure
        /// reason as {0}.
        /// </summary>
        public static string DiagnosticsCopied => Get("DiagnosticsCopied", "Diagnostics copied to the clipboard. You can now paste them into an e-mail to support.");
        public static string DiagnosticsCopyFailed => Get("DiagnosticsCopyFailed", "Could not copy to the clipboard: {0}");
        /// <summary>
        /// From here to the end of the class no entry contains a placeholder, so these texts can be
        /// assigned to controls directly without string.Format.
        /// </summary>
        public static string TransferOnlineAction => Get("TransferOnlineAction", "Transfer via license server (recommended)");
        public static string TransferOfflineAction => Get("TransferOfflineAction", "Create transfer file (offline)...");
        public static string LicenseEntityTitle => Get("LicenseEntityTitle", "WELBETOR license");
        public static string IncludedEntitlements => Get("IncludedEntitlements", "Included");
        public static string LicenseDetailsUnavailable => Get("LicenseDetailsUnavailable", "License details are not available for this key.");
        public static string LoadingLicenseDetails => Get("LoadingLicenseDetails", "Loading details...");
        public static string NoProductsFound => Get("NoProductsFound", "No products found");
        public static string UnlimitedValidity => Get("UnlimitedValidity", "Unlimited");
        public static string TransferThisLicense => Get("TransferThisLicense", "Transfer this license");
        public static string ContactSupportLabel => Get("ContactSupportLabel", "Contact Support");
        /// <summary>
        /// Like every entry, this one is re-read on each access, so switching the UI culture at
        /// runtime changes the text on the next read, but not in controls that have already copied
        /// it.
        /// </summary>
        public static string ContactSupportHint => Get("ContactSupportHint", "This license key has been invalidated (e.g. due to hardware changes). Please contact support for assistance.");
    }
}
