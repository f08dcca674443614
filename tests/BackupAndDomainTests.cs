/*
 * Tests the backup helpers and the confirmed-domain store, both of which work on real files under
 * LocalApplicationData. Each test creates its files first and removes them in a finally block. The
 * Collection attribute places the class in the TestEnvironment collection, so xUnit does not run
 * it in parallel with other tests in that collection that use the same folders.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WELBETOR.Activation.Tests
{
    /// <summary>
    /// LicenseBackupManager and DomainConfirmation, both under LocalApplicationData in the
    /// TestEnvironment temp folder.
    /// </summary>
    [Collection(TestEnvironment.Name)]
    public class BackupAndDomainTests
    {
        [Fact]
        public void Backups_SavedAreFoundNewestFirstWithIdAndTime_DeletedAreGone()
        {
            Directory.CreateDirectory(LicenseBackupManager.BackupDirectory);
            // A backup left by an earlier, interrupted transfer.
            var older = Path.Combine(LicenseBackupManager.BackupDirectory, "license_7_backup_20200101_120000.g2r");
            File.WriteAllBytes(older, new byte[] { 7 });
            // One second of slack keeps a save made within the current second inside the InRange
            // check.
            var before = DateTime.UtcNow.AddSeconds(-1);
            try
            {
                var saved = LicenseBackupManager.SaveBackup(42u, new byte[] { 4, 2 });

                Assert.Equal(new byte[] { 4, 2 }, File.ReadAllBytes(saved));
                var found = FindInBackupDirectory();
                // Newest first: the backup just saved comes before the older file, and the ids 42
                // then 7 confirm that order.
                Assert.Equal(new[] { saved, older }, found.Select(b => b.FilePath));
                Assert.Equal(new uint?[] { 42u, 7u }, found.Select(b => b.LicenseId));
                Assert.InRange(found[0].CreatedUtc.Value, before, DateTime.UtcNow);
                // The expected DateTime has an Unspecified kind, and DateTime equality compares
                // ticks only, so the next line checks the Utc kind separately.
                Assert.Equal(new DateTime(2020, 1, 1, 12, 0, 0), found[1].CreatedUtc.Value);
                Assert.All(found, b => Assert.Equal(DateTimeKind.Utc, b.CreatedUtc.Value.Kind));

                LicenseBackupManager.DeleteBackup(saved);

                Assert.False(File.Exists(saved));
                Assert.Equal(new[] { older }, FindInBackupDirectory().Select(b => b.FilePath));
            }
            finally
            {
                // The recursive delete also removes the backup that SaveBackup wrote.
                Directory.Delete(LicenseBackupManager.BackupDirectory, true);
            }
        }

        [Fact]
        public void EnsureConfirmed_PoolConfirmedBefore_TrueWithoutAskingWhateverItsCase()
        {
            var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELBETOR", "confirmed-domains.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(store));
            // The matching entry differs in case and carries surrounding spaces, so the assertion
            // expects EnsureConfirmed to trim and ignore case when it compares.
            File.WriteAllLines(store, new[] { "other.example", "  Acme.Example " });
            try
            {
                // Asking would open a WPF message box, which does not exist under Mono.
                Assert.True(DomainConfirmation.EnsureConfirmed("acme.example"));
            }
            finally
            {
                File.Delete(store);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData(" ")]
        public void EnsureConfirmed_BlankKey_False(string partitionKey)
        {
            // Null, empty and whitespace-only keys all give false.
            Assert.False(DomainConfirmation.EnsureConfirmed(partitionKey));
        }

        /// <summary>
        /// FindOrphanedBackups also scans the system temp folder, which the tests do not own.
        /// </summary>
        private static LicenseBackupManager.OrphanedBackup[] FindInBackupDirectory()
        {
            return LicenseBackupManager.FindOrphanedBackups()
                .Where(b => Path.GetDirectoryName(b.FilePath) == LicenseBackupManager.BackupDirectory)
                .ToArray();
        }
    }
}
