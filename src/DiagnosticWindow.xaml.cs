using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Windows;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Shown by "Activation.exe diagnostic": versions, configured URLs and the keys found, with
    /// copy to clipboard and export of the diagnostics archive.
    /// </summary>
    public partial class DiagnosticWindow : Window
    {
        public DiagnosticWindow()
        {
            InitializeComponent();
            summaryTextBox.Text = GetSummary();
        }

        private static string GetSummary()
        {
            var sb = new StringBuilder();
            // The summary of the error messages: program, host and library versions. Its library
            // lookup throws when the library is missing or of the wrong architecture, which is
            // what this window is for, so the error is shown instead.
            try
            {
                sb.Append(WindowUtils.GetSummaryInfo());
            }
            catch (Exception ex)
            {
                // The summary is lost with its library lookup, so the program version is kept here.
                sb.Append("Licensing Program Version: ").AppendLine(ContactInfo.GetAssemblyVersion());
                sb.AppendLine("Guardant Library Version: (error: " + ex.Message + ")");
            }

            sb.AppendLine($"ServerUrl: {ConfigurationManager.AppSettings["ServerUrl"] ?? "(not set)"}");
            sb.AppendLine($"LicenseManagementServiceUrl: {ConfigurationManager.AppSettings["LicenseManagementServiceUrl"] ?? "(not set)"}");

            sb.AppendLine("Keys:");
            try
            {
                var keys = new List<KeyInfo>();
                GuardantService.GetKeys(keys);
                if (keys.Count == 0)
                    sb.AppendLine("  (none)");
                foreach (var key in keys)
                    sb.Append("  ").AppendLine(key.ToString());
            }
            catch (Exception ex)
            {
                sb.AppendLine("  (error: " + ex.Message + ")");
            }

            return sb.ToString();
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText throws when another process holds the clipboard.
                Clipboard.SetText(summaryTextBox.Text);
                MessageBox.Show(this, Loc.DiagnosticsCopied, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(Loc.DiagnosticsCopyFailed, ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            DiagnosticsExporter.ExportWithPrompt(this);
        }
    }
}
