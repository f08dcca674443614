/*
 * Keeps license data saved before a transfer as timestamped files in a per-user folder, and finds
 * and offers to restore files that were left behind. SaveBackup writes a file whose name encodes
 * the license id and UTC time, and DeleteBackup removes it. FindOrphanedBackups scans that folder
 * and the temp folder, parses id and time back out of each name, and sorts the results newest
 * first. CheckAndPromptRecovery relies on that order when it offers only the first entry for
 * restore through GuardantService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Configuration;
using grdlic;

namespace WELBETOR.Activation
{
    internal static class LicenseBackupManager
    {
        /// <summary>
        /// Matches names produced by SaveBackup. Splitting such a name on '_' gives license, id,
        /// backup, date and time, and the two parsers index parts 1, 3 and 4 of that split.
        /// </summary>
        private const string BackupFilePattern = "license_*_backup_*.g2r";

        public static string BackupDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WELBETOR", "LicenseBackups");

        public class OrphanedBackup
        {
            public string FilePath { get; set; }
            public uint? LicenseId { get; set; }
            public DateTime? CreatedUtc { get; set; }
            public bool IsLegacyTempLocation { get; set; }
        }

        public static string SaveBackup(uint licenseId, byte[] licenseData)
        {
            var dir = BackupDirectory;
            Directory.CreateDirectory(dir);

            // UTC with one-second resolution, so two saves of the same id within one second give
            // the same name and the second overwrites the first.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            var fileName = $"license_{licenseId}_backup_{timestamp}.g2r";
            var path = Path.Combine(dir, fileName);

            File.WriteAllBytes(path, licenseData);
            AppLog.Info("LicenseBackupManager: backup saved to " + path);
            return path;
        }

        public static void DeleteBackup(string path)
        {
            try
            {
                // Null, empty or missing paths are ignored, and deletion errors are logged, not
                // thrown, so callers need no checks of their own.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                    AppLog.Info("LicenseBackupManager: backup deleted: " + path);
                }
            }
            catch (Exception ex)
            {
                AppLog.Info($"LicenseBackupManager: failed to delete backup {path}: {ex.Message}");
            }
        }

        public static List<OrphanedBackup> FindOrphanedBackups()
        {
            var result = new List<OrphanedBackup>();
            ScanDirectory(BackupDirectory, isLegacyTemp: false, result);
            ScanDirectory(Path.GetTempPath(), isLegacyTemp: true, result);
            // Newest first, ordered by the time parsed from the name or, failing that, by the
            // file's creation time.
            return result.OrderByDescending(b => b.CreatedUtc ?? DateTime.MinValue).ToList();
        }

        private static void ScanDirectory(string directory, bool isLegacyTemp, List<OrphanedBackup> result)
        {
            try
            {
                if (!Directory.Exists(directory)) return;
                // An exception partway through abandons the rest of this folder but keeps the
                // entries already added, and the other folder is still scanned.
                foreach (var file in Directory.GetFiles(directory, BackupFilePattern))
                {
                    result.Add(new OrphanedBackup
                    {
                        FilePath = file,
                        LicenseId = TryParseLicenseId(file),
                        CreatedUtc = TryParseTimestamp(file) ?? File.GetCreationTimeUtc(file),
                        IsLegacyTempLocation = isLegacyTemp,
                    });
                }
            }
            catch (Exception ex)
            {
                AppLog.Info($"LicenseBackupManager: failed to scan {directory}: {ex.Message}");
            }
        }

        private static uint? TryParseLicenseId(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var parts = name.Split('_');
            // A second segment that is not a valid uint, such as a non-numeric one or one above
            // 4294967295, gives null and does not fail the scan.
            if (parts.Length >= 2 && uint.TryParse(parts[1], out var id))
                return id;
            return null;
        }

        private static DateTime? TryParseTimestamp(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var parts = name.Split('_');
            // The date and time segments are joined and parsed as UTC. Any mismatch returns null,
            // and ScanDirectory then uses the file's creation time.
            if (parts.Length >= 5 &&
                DateTime.TryParseExact(parts[3] + parts[4], "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            {
                return dt;
            }
            return null;
        }

        /// <summary>
        /// Scans for backup files left behind by a previously interrupted
        /// remote transfer (and by older Activation builds that wrote to
        /// %TEMP%) and, if any are found, offers to restore the most recent
        /// one into the local Guardant key.
        /// </summary>
        public static void CheckAndPromptRecovery(Window owner)
        {
            List<OrphanedBackup> orphans;
            try { orphans = FindOrphanedBackups(); }
            catch (Exception ex)
            {
                AppLog.Info("LicenseBackupManager: recovery scan failed: " + ex.Message);
                return;
            }
            if (orphans.Count == 0) return;

            // Only the newest backup is offered and older ones stay on disk. Declining leaves
            // every file in place, so the same one is offered again on the next call.
            var latest = orphans[0];
            var licenseLabel = latest.LicenseId?.ToString() ?? "unknown";
            var when = latest.CreatedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "unknown date";

            var answer = MessageBox.Show(owner,
                string.Format(Loc.BackupRecoveryPrompt, licenseLabel, when),
                Loc.BackupRecoveryTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (answer != MessageBoxResult.Yes) return;

            // Restore needs the configured server URL; if it is blank, the user is told and no
            // backup file is read.
            var serverUrl = ConfigurationManager.AppSettings["ServerUrl"]?.Trim();
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                MessageBox.Show(owner,
                    Properties.Resources.InvalidServerUrlError,
                    Properties.Resources.ErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            try
            {
                var bytes = File.ReadAllBytes(latest.FilePath);
                var result = GuardantService.RestoreExtractedLicense(bytes, serverUrl);
                // Only a successful restore deletes the backup. On a failure status or an
                // exception the file stays for another attempt, and its path is shown to the user.
                if (result == Status.GRD_STATUS_OK)
                {
                    DeleteBackup(latest.FilePath);
                    MessageBox.Show(owner,
                        string.Format(Loc.BackupRestoreSuccess, licenseLabel),
                        Loc.BackupRecoveryTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    var detail = GuardantService.GetNativeErrorMessage(result);
                    // The native message followed by the status name in parentheses, or only the
                    // status name when no message is available.
                    var detailText = string.IsNullOrWhiteSpace(detail) ? result.ToString() : $"{detail} ({result})";
                    MessageBox.Show(owner,
                        string.Format(Loc.BackupRestoreFailed, detailText, latest.FilePath),
                        Properties.Resources.ErrorTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                AppLog.Info($"LicenseBackupManager: restore failed: {ex.GetType().Name}: {ex.Message}");
                MessageBox.Show(owner,
                    string.Format(Loc.BackupRestoreFailed, ex.Message, latest.FilePath),
                    Properties.Resources.ErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
