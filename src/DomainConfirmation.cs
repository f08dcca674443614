using System;
using System.Collections.Generic;
using System.IO;
using static WELBETOR.Activation.Services.Services;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Tracks which "pool <domain>" strings the user has already confirmed they
    /// want to share into, so Activation can prompt once per pool per machine.
    /// Persisted at %LOCALAPPDATA%\WELBETOR\confirmed-domains.txt (one domain per line).
    /// </summary>
    internal static class DomainConfirmation
    {
        private static string StorePath
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(folder, "WELBETOR", "confirmed-domains.txt");
            }
        }

        /// <summary>
        /// Returns true if the user has already confirmed sharing into this pool
        /// or just did so via a fresh prompt. Returns false if the prompt was
        /// declined or the key is empty.
        /// </summary>
        public static bool EnsureConfirmed(string partitionKey)
        {
            // Blank keys never prompt and are never stored.
            if (string.IsNullOrWhiteSpace(partitionKey)) return false;
            var confirmed = LoadConfirmed();
            // Matching ignores case, and stored lines are trimmed, so "Pool" and "pool " count as
            // the same entry.
            if (confirmed.Contains(partitionKey.Trim())) return true;

            var answer = Notifications.ShowQuestion(
                string.Format(Loc.DomainConfirmMessage, partitionKey),
                Loc.DomainConfirmTitle);
            if (answer != true)
            {
                AppLog.Info("DomainConfirmation: user declined sharing into pool '" + partitionKey + "'");
                return false;
            }

            // A failure to persist still returns true for this call, but the user will be asked
            // again on a later run.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                File.AppendAllLines(StorePath, new[] { partitionKey });
            }
            catch (Exception ex)
            {
                AppLog.Info("DomainConfirmation: failed to persist '" + partitionKey + "': " + ex.Message);
            }
            return true;
        }

        private static HashSet<string> LoadConfirmed()
        {
            // If the store cannot be read, the set comes back empty and every pool prompts again.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(StorePath))
                {
                    foreach (var line in File.ReadAllLines(StorePath))
                    {
                        var trimmed = line.Trim();
                        if (trimmed.Length > 0) set.Add(trimmed);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Info("DomainConfirmation: failed to read store: " + ex.Message);
            }
            return set;
        }
    }
}
