/*
 * Exercises InvoiceBackupService end to end on a journal built by JournalTestFolder. The tests
 * create .tfbackup archives with and without invoice files, verify and restore them, and check
 * that tampered or foreign archives are refused. Each test gets its own folder, whose Daten
 * subfolder is the data directory that restore rebuilds or backs up. The "Database" collection
 * keeps these tests from running alongside other tests that use the journal.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class InvoiceBackupServiceTests
    {
        /// <summary>
        /// Finishing this one invoice dated 2025-03-14 again and again gives the numbers
        /// RE-2025-0001, 0002 and so on.
        /// </summary>
        private static readonly InvoiceData Invoice = JournalTestFolder.Invoice(new DateTime(2025, 3, 14));

        private static string DataDirectory(JournalTestFolder folder)
        {
            return Path.Combine(folder.Root, "Daten");
        }

        [Fact]
        public void BackupWithFilesRestoresIntoAnEmptiedDataFolder()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                InvoiceJournalRecord first = folder.Finish(Invoice);
                InvoiceJournalRecord second = folder.Finish(Invoice);
                string backup = Path.Combine(folder.Root, "Sicherung", "journal.tfbackup");

                // Both finished invoices and both of their files must go into the backup, with
                // none missing.
                BackupResult created = InvoiceBackupService.Create(backup, true);
                Assert.Equal(new[] { 2, 2, 0 }, new[] { created.InvoiceCount, created.IncludedFileCount, created.MissingFileCount });
                // The checksum file beside the backup starts with the hash, two spaces and the
                // file name, the layout sha256sum uses.
                Assert.StartsWith(created.Sha256 + "  journal.tfbackup", File.ReadAllText(backup + ".sha256.txt"));
                BackupResult verified = InvoiceBackupService.Verify(backup);
                Assert.Equal(new[] { 2, 2 }, new[] { verified.InvoiceCount, verified.IncludedFileCount });

                // Removing the whole data folder means restore must rebuild the journal from the
                // archive alone.
                Directory.Delete(DataDirectory(folder), true);
                string archive = Path.Combine(folder.Root, "Archiv");
                BackupResult restored = InvoiceBackupService.Restore(backup, archive);

                Assert.Equal(2, restored.InvoiceCount);
                Assert.Equal(2, InvoiceJournalStore.ListInvoices().Count);
                foreach (InvoiceJournalRecord original in new[] { first, second })
                {
                    InvoiceJournalRecord record = InvoiceJournalStore.ListInvoices().Single(item => item.Id == original.Id);
                    // Restored files must be placed under the archive folder as number/number.pdf,
                    // and the hash stored in the journal must match the file's content.
                    Assert.Equal(Path.Combine(archive, original.InvoiceNumber, original.InvoiceNumber + ".pdf"), record.OutputPath);
                    Assert.Equal(original.FileSha256, InvoiceJournalStore.HashFile(record.OutputPath));
                }
                // With 0001 and 0002 restored, numbering must continue at 0003.
                Assert.Equal("RE-2025-0003", InvoiceJournalStore.PreviewNextNumber(Invoice, "RE-{JJJJ}-", 4, 1));
            }
        }

        [Fact]
        public void BackupWithoutFilesRestoresTheJournalAndKeepsASafetyCopy()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                folder.Finish(Invoice);
                string backup = Path.Combine(folder.Root, "ohne-dateien.tfbackup");
                BackupResult created = InvoiceBackupService.Create(backup, false);
                Assert.Equal(new[] { 1, 0 }, new[] { created.InvoiceCount, created.IncludedFileCount });
                // This second invoice is finished after the backup was made, so the restore must
                // discard it.
                folder.Finish(Invoice);

                string archive = Path.Combine(folder.Root, "Archiv");
                BackupResult restored = InvoiceBackupService.Restore(backup, archive);

                Assert.Equal(new[] { 1, 0 }, new[] { restored.InvoiceCount, restored.IncludedFileCount });
                Assert.Equal("RE-2025-0001", InvoiceJournalStore.ListInvoices().Single().InvoiceNumber);
                // A backup without files must not create the archive folder.
                Assert.False(Directory.Exists(archive));
                // Restore keeps a copy of the database it replaces, and this copy must still hold
                // both invoices.
                string safetyCopy = Directory.GetFiles(Path.Combine(DataDirectory(folder), "Sicherungen"), "vor-Wiederherstellung_*.db").Single();
                Assert.Equal(2, JournalTestFolder.Count(safetyCopy, "invoices"));
            }
        }

        [Fact]
        public void TamperedInvoiceFileIsRefusedAndTheJournalStaysUntouched()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                InvoiceJournalRecord first = folder.Finish(Invoice);
                InvoiceJournalRecord second = folder.Finish(Invoice);
                // With one PDF deleted, the backup must record that file as missing rather than
                // fail.
                File.Delete(second.OutputPath);
                string backup = Path.Combine(folder.Root, "manipuliert.tfbackup");
                BackupResult created = InvoiceBackupService.Create(backup, true);
                Assert.Equal(new[] { 1, 1 }, new[] { created.IncludedFileCount, created.MissingFileCount });

                using (ZipArchive zip = ZipFile.Open(backup, ZipArchiveMode.Update))
                {
                    // Replaces the one included invoice file with different content under the same
                    // entry name, so that only its hash no longer fits.
                    ZipArchiveEntry entry = zip.Entries.Single(item => item.FullName.StartsWith("rechnungen/", StringComparison.Ordinal));
                    string name = entry.FullName;
                    entry.Delete();
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("%PDF geändert");
                }

                // Verification must name the invoice whose file fails the check.
                Assert.Contains(first.InvoiceNumber, Assert.Throws<InvalidDataException>(() => InvoiceBackupService.Verify(backup)).Message);
                Assert.Throws<InvalidDataException>(() => InvoiceBackupService.Restore(backup, ""));
                // After the refused restore the journal still holds both invoices and no
                // safety-copy folder exists, so the check must run before anything is changed.
                Assert.Equal(2, InvoiceJournalStore.ListInvoices().Count);
                Assert.False(Directory.Exists(Path.Combine(DataDirectory(folder), "Sicherungen")));
            }
        }

        [Fact]
        public void ForeignArchivesAreRefused()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                folder.Finish(Invoice);
                string foreign = Path.Combine(folder.Root, "fremd.tfbackup");
                string withoutManifest = Path.Combine(folder.Root, "ohne-manifest.tfbackup");
                // One archive carries a manifest from another product; the other has a database
                // entry but no manifest at all.
                using (ZipArchive zip = ZipFile.Open(foreign, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                    writer.Write("{\"Product\":\"AnderesProgramm\",\"BackupFormat\":\"1.0\",\"Files\":[]}");
                using (ZipArchive zip = ZipFile.Open(withoutManifest, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("data/tabellenfaktura.db").Open()))
                    writer.Write("keine Datenbank");

                Assert.Contains("unbekanntes Format", Assert.Throws<InvalidDataException>(() => InvoiceBackupService.Verify(foreign)).Message);
                Assert.Contains("kein Manifest", Assert.Throws<InvalidDataException>(() => InvoiceBackupService.Restore(withoutManifest, "")).Message);
                // Neither refused archive may change the journal's single invoice.
                Assert.Single(InvoiceJournalStore.ListInvoices());
            }
        }
    }
}
