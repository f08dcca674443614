/*
 * Builds a diagnostics zip at a path the user picks. After the save dialog is confirmed, it fills
 * a fresh temporary staging folder with copied logs, a system summary, a masked copy of the app
 * config and a list of leftover license backups, then compresses that folder into the chosen file.
 * The staging folder is removed whether or not zipping succeeds. A failure in staging or zipping
 * is logged and shown in an error message box and does not propagate to the caller.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Bundles recent Activation logs, a list of orphaned license backups,
    /// system information and app settings into one save-dialog chosen zip so
    /// end users have a single thing to attach when reporting an issue. Secrets
    /// (ApiKey, Ocp-Apim-Subscription-Key) are redacted from the config copy
    /// before it lands in the archive.
    /// </summary>
    internal static class DiagnosticsExporter
    {
        public static void ExportWithPrompt(Window owner)
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"welbetor-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                DefaultExt = ".zip",
                Filter = "Zip archives (*.zip)|*.zip",
                Title = Loc.ExportDiagnosticsTitle,
            };
            // A cancelled or closed dialog returns before anything is created on disk.
            if (dlg.ShowDialog(owner) != true) return;

            try
            {
                // A new GUID for each export keeps repeated or concurrent exports from sharing a
                // staging folder.
                var staging = Path.Combine(Path.GetTempPath(), "welbetor-diag-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    CopyLogs(staging);
                    WriteSystemInfo(staging);
                    WriteRedactedConfig(staging);
                    WriteOrphanedBackups(staging);

                    if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
                    var zipper = new FastZip();
                    // recurse: true picks up the logs subfolder, and a null filter includes every
                    // staged file.
                    zipper.CreateZip(dlg.FileName, staging, recurse: true, fileFilter: null);
                    AppLog.Info("DiagnosticsExporter: diagnostics exported to " + dlg.FileName);
                    Services.DefaultNotificationService.ShowMessageBox(owner,
                        string.Format(Loc.DiagnosticsSaved, dlg.FileName),
                        Loc.ExportDiagnosticsTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                finally
                {
                    // Cleanup errors are ignored so they cannot replace the success message or the
                    // original exception.
                    try { Directory.Delete(staging, recursive: true); } catch { }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("DiagnosticsExporter: export failed", ex);
                Services.DefaultNotificationService.ShowMessageBox(owner,
                    string.Format(Loc.DiagnosticsExportFailed, ex.Message),
                    Properties.Resources.ErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies every activation log still on disk, which AppLog prunes by age. When the log
        /// folder does not exist, no logs subfolder is created.
        /// </summary>
        private static void CopyLogs(string staging)
        {
            var src = AppLog.LogDirectory;
            if (!Directory.Exists(src)) return;
            var dst = Path.Combine(staging, "logs");
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src, "activation-*.log"))
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        }

        private static void WriteSystemInfo(string staging)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss} local");
            sb.AppendLine($"App version: {Assembly.GetExecutingAssembly().GetName().Version}");
            sb.AppendLine($"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
            sb.AppendLine($"CLR: {Environment.Version}");
            sb.AppendLine($"Machine: {Environment.MachineName}");
            sb.AppendLine($"User: {Environment.UserDomainName}\\{Environment.UserName}");
            sb.AppendLine($"Culture: {CultureInfo.CurrentUICulture.Name}");
            sb.AppendLine($"ServerUrl: {ConfigurationManager.AppSettings["ServerUrl"] ?? "(not set)"}");
            sb.AppendLine($"LicenseManagementServiceUrl: {ConfigurationManager.AppSettings["LicenseManagementServiceUrl"] ?? "(not set)"}");
            // Only whether an ApiKey is set is recorded, not its value; the two URLs are written
            // as they are, or as "(not set)".
            sb.AppendLine("ApiKey configured: " + (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ApiKey"]) ? "no" : "yes"));
            File.WriteAllText(Path.Combine(staging, "system-info.txt"), sb.ToString());
        }

        private static void WriteRedactedConfig(string staging)
        {
            // Reads the config next to the executable by a fixed name; if it is absent, the
            // archive has no config copy.
            var cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Activation.exe.config");
            if (!File.Exists(cfg)) return;
            var text = File.ReadAllText(cfg);
            // Mask the value attribute of any setting whose key looks like a secret.
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                @"(key\s*=\s*""(?:ApiKey|Ocp-Apim-Subscription-Key)""\s+value\s*=\s*"")[^""]*",
                "$1***REDACTED***",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // For example key="ApiKey" value="abc" becomes key="ApiKey" value="***REDACTED***".
            // The match ignores case, and the key attribute must come before the value attribute.
            File.WriteAllText(Path.Combine(staging, "Activation.exe.config.redacted"), text);
        }

        private static void WriteOrphanedBackups(string staging)
        {
            var orphans = LicenseBackupManager.FindOrphanedBackups();
            // With no orphans no file is written, so the file is missing from the archive exactly
            // when none were found.
            if (orphans.Count == 0) return;
            var sb = new StringBuilder();
            sb.AppendLine("Unfinished transfer backups found on this machine:");
            foreach (var o in orphans)
            {
                sb.AppendLine("- " + o.FilePath);
                // Fields that could not be parsed print as "unknown"; the creation time is
                // converted from UTC to local time for display.
                sb.AppendLine("    LicenseId: " + (o.LicenseId?.ToString() ?? "unknown") +
                              ", created: " + (o.CreatedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "unknown") +
                              ", legacy temp location: " + o.IsLegacyTempLocation);
            }
            File.WriteAllText(Path.Combine(staging, "orphaned-backups.txt"), sb.ToString());
        }
    }
}
