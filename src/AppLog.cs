/*
 * Appends timestamped, level-tagged lines to a per-day log file under the local application data
 * folder, with every write going through one lock. The first write of a process creates the
 * folder, prunes old files and logs a header line. Any I/O failure is swallowed, so logging does
 * not throw into callers.
 */
using System;
using System.IO;
using System.Reflection;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Persistent diagnostic log for Activation. Writes to
    /// %LOCALAPPDATA%\WELBETOR\Logs\activation-yyyyMMdd.log. On the first
    /// write of a run the log folder is created and log files older than
    /// 14 days are deleted.
    /// </summary>
    internal static class AppLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays false if folder creation throws, so the next write retries initialization.
        /// </summary>
        private static bool _initialized;
        private const int RetentionDays = 14;

        public static string LogDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WELBETOR", "Logs");

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        public static void Error(string message, Exception ex = null)
        {
            // With an exception the text becomes, for example, "Save failed: IOException: Access
            // denied", and Write puts the stack trace on the following line.
            Write("ERROR", ex == null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}", ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                lock (Sync)
                {
                    EnsureInitialized();
                    // The local date is taken at each write, so a run that spans midnight
                    // continues in a new file.
                    var path = Path.Combine(LogDirectory, $"activation-{DateTime.Now:yyyyMMdd}.log");
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                    if (ex != null) line += Environment.NewLine + ex.StackTrace;
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch { }
        }

        private static void EnsureInitialized()
        {
            if (_initialized) return;
            Directory.CreateDirectory(LogDirectory);
            foreach (var f in Directory.GetFiles(LogDirectory, "activation-*.log"))
            {
                // Files whose last write is older than now minus RetentionDays are deleted; a file
                // that cannot be checked or deleted is skipped without stopping the loop.
                try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-RetentionDays)) File.Delete(f); }
                catch { }
            }
            // Set before the header is logged because Info re-enters Write on the same thread; the
            // lock is re-entrant, and the flag stops initialization from running a second time.
            _initialized = true;
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            Info($"=== Log started | Activation {version} | OS: {Environment.OSVersion} | CLR: {Environment.Version} | Machine: {Environment.MachineName} ===");
        }
    }
}
