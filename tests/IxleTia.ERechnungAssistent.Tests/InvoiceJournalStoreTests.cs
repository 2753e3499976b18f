/*
 * Tests InvoiceJournalStore, the SQLite journal that previews and reserves invoice numbers,
 * records finished invoices, resets and checks database files. JournalTestFolder redirects
 * TABELLENFAKTURA_DATA_DIRECTORY to a fresh temporary folder for the life of one test. It also
 * offers helpers to build a one-line invoice, reserve and finish a number, and count rows in a
 * database file. Numbers come from a prefix with a year placeholder, a digit count and a starting
 * number. The tests cover series per seller and year, gaps left by unused reservations, refused
 * duplicates and stale previews, and a reset that backs up the journal but keeps settings.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    /// <summary>A fresh TABELLENFAKTURA_DATA_DIRECTORY for one test, removed afterwards.</summary>
    internal sealed class JournalTestFolder : IDisposable
    {
        /// <summary>
        /// Read when the object is created, before the constructor body changes the variable, so
        /// Dispose can put back the caller's value.
        /// </summary>
        private readonly string previous = Environment.GetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY");
        /// <summary>
        /// A GUID in the name gives every instance its own folder.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "tf-journal-" + Guid.NewGuid().ToString("N"));

        internal JournalTestFolder()
        {
            Directory.CreateDirectory(Root);
            // Journal data goes to Daten below the root; the root itself also receives workbooks,
            // archives and output PDFs from the tests.
            Environment.SetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY", Path.Combine(Root, "Daten"));
        }

        /// <summary>
        /// One line of 2 × 50 = 100 net at 19 %; tests vary the seller's VAT ID to get a separate
        /// number series.
        /// </summary>
        internal static InvoiceData Invoice(DateTime date, string seller = "DE123456789")
        {
            InvoiceData invoice = new InvoiceData { InvoiceDate = date };
            invoice.Seller.Name = "Muster GmbH";
            invoice.Seller.VatId = seller;
            invoice.Buyer.Name = "Kunde AG";
            invoice.Lines.Add(new InvoiceLine { Description = "Beratung", Quantity = 2m, UnitPrice = 50m, NetAmount = 100m, TaxRate = 19m });
            return invoice;
        }

        /// <summary>
        /// Reserves the next RE-{JJJJ}- number for the invoice, records it as a finished PDF and
        /// returns the reserved entry, now final.
        /// </summary>
        internal InvoiceJournalRecord Finish(InvoiceData invoice)
        {
            // The preview is passed back as the expected number; a reservation whose expected
            // number is outdated is refused, as the gap test shows.
            string preview = InvoiceJournalStore.PreviewNextNumber(invoice, "RE-{JJJJ}-", 4, 1);
            NumberReservation reservation = InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, preview);
            invoice.InvoiceNumber = reservation.InvoiceNumber;
            string output = Path.Combine(Root, "Ausgabe", reservation.InvoiceNumber + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllText(output, "%PDF " + reservation.InvoiceNumber);
            // Recording the invoice turns its reservation into a final entry, stored with format,
            // output path and source workbook.
            InvoiceJournalStore.RecordFinishedInvoice(invoice, "ZUGFeRD", output, "<xml/>", "valid", "Rechnung.xlsx", "1.6.0", "EN16931");
            // Finds the entry by the reservation's id rather than by number.
            return InvoiceJournalStore.ListInvoices().Single(record => record.Id == reservation.InvoiceId);
        }

        internal static int Count(string databasePath, string table)
        {
            // Pooling is off, so disposing the connection releases the file, which Dispose later
            // deletes with the folder.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;Pooling=False;"))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand("SELECT COUNT(*) FROM " + table, connection))
                    return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public void Dispose()
        {
            // Restores the earlier value; when there was none, null removes the variable again.
            Environment.SetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY", previous);
            // Cleanup errors are ignored, so a file still in use cannot fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Same collection as the export tests, so the shared environment variable is never changed by
    /// two tests at once.
    /// </summary>
    [Collection("Database")]
    public class InvoiceJournalStoreTests
    {
        [Fact]
        public void PreviewEqualsReservationAndReservationsCountOn()
        {
            using (new JournalTestFolder())
            {
                InvoiceData invoice = JournalTestFolder.Invoice(new DateTime(2025, 3, 14));
                // With no entries the series starts at 1, padded to four digits, and {JJJJ} takes
                // the invoice year 2025.
                string preview = InvoiceJournalStore.PreviewNextNumber(invoice, "RE-{JJJJ}-", 4, 1);
                Assert.Equal("RE-2025-0001", preview);
                Assert.Equal(preview, InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, preview).InvoiceNumber);
                // Previewing reserves nothing; only a reservation moves the series on.
                Assert.Equal("RE-2025-0002", InvoiceJournalStore.PreviewNextNumber(invoice, "RE-{JJJJ}-", 4, 1));
                Assert.Equal("RE-2025-0002", InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, "RE-2025-0002").InvoiceNumber);
                // Another seller has a series of its own.
                Assert.Equal("RE-2025-0001", InvoiceJournalStore.PreviewNextNumber(JournalTestFolder.Invoice(new DateTime(2025, 3, 14), "DE999999999"), "RE-{JJJJ}-", 4, 1));
            }
        }

        [Fact]
        public void PrefixYearFollowsTheInvoiceDateAndTodayWhileUnset()
        {
            using (new JournalTestFolder())
            {
                // Reserves RE-2024-0001 in the 2024 series, leaving 2023 empty.
                InvoiceJournalStore.ReserveNextNumber(JournalTestFolder.Invoice(new DateTime(2024, 12, 31)), "RE-{JJJJ}-", 4, 1, "RE-2024-0001");
                // The 2023 series is empty, so the starting number 7 is used: RE-2023-0007.
                Assert.Equal("RE-2023-0007", InvoiceJournalStore.PreviewNextNumber(JournalTestFolder.Invoice(new DateTime(2023, 1, 2)), "RE-{JJJJ}-", 4, 7));
                // {JJ} gives the two-digit year and the number is padded to three digits: R24/002.
                Assert.Equal("R24/002", InvoiceJournalStore.PreviewNextNumber(JournalTestFolder.Invoice(new DateTime(2024, 6, 1)), "R{JJ}/", 3, 2));
                // An invoice without a date (DateTime.MinValue) takes the current year.
                Assert.Equal("RE-" + DateTime.Today.Year + "-0001", InvoiceJournalStore.PreviewNextNumber(JournalTestFolder.Invoice(DateTime.MinValue), "RE-{JJJJ}-", 4, 1));
            }
        }

        [Fact]
        public void UnusedReservationStaysAGapAndAStalePreviewReservesNothing()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                InvoiceData invoice = JournalTestFolder.Invoice(new DateTime(2025, 3, 14));
                // Reserves RE-2025-0001 and never finishes it.
                InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, "RE-2025-0001");
                InvoiceJournalRecord finished = folder.Finish(invoice);

                // Finish receives the next number, 0002, so 0001 stays behind as a reserved gap
                // instead of being reused.
                Assert.Equal("RE-2025-0002", finished.InvoiceNumber);
                InvoiceJournalRecord gap = InvoiceJournalStore.ListInvoices().Single(record => record.InvoiceNumber == "RE-2025-0001");
                Assert.Equal(InvoiceJournalStore.StatusReserved, gap.Status);
                // An expected number that no longer matches the next free one is refused and adds
                // no entry.
                Assert.Throws<InvalidOperationException>(() => InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, "RE-2025-0001"));
                Assert.Equal(2, InvoiceJournalStore.ListInvoices().Count);
                // The gap is not filled: the next preview is 0003.
                Assert.Equal("RE-2025-0003", InvoiceJournalStore.PreviewNextNumber(invoice, "RE-{JJJJ}-", 4, 1));
            }
        }

        [Fact]
        public void FinishedNumberCannotBeFinalAgain()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                InvoiceData invoice = JournalTestFolder.Invoice(new DateTime(2025, 3, 14));
                InvoiceJournalRecord record = folder.Finish(invoice);

                // Recording the same number as final again, even in another format, throws and
                // hands back the existing entry.
                DuplicateInvoiceException duplicate = Assert.Throws<DuplicateInvoiceException>(() =>
                    InvoiceJournalStore.RecordFinishedInvoice(invoice, "XRechnung", record.OutputPath, "<xml/>", "valid", "", "1.6.0", ""));
                Assert.Equal(record.Id, duplicate.ExistingRecord.Id);
            }
        }

        [Fact]
        public void ResetCountsBacksUpAndEmptiesTheJournalButKeepsSettings()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                // Written through ScopedSettingsStore under invoiceManagement and read back below
                // through InvoiceManagementPreferences, so the reset is shown to keep it.
                ScopedSettingsStore.Set("invoiceManagement", "number.prefix", "AR-", null, SettingsStorageScope.Central);
                InvoiceData invoice = JournalTestFolder.Invoice(new DateTime(2025, 3, 14));
                folder.Finish(invoice);
                // A second reservation for the same seller and year: one final and one reserved
                // entry, still a single number series.
                InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, "");

                JournalResetSummary before = InvoiceJournalStore.GetTestJournalResetSummary();
                Assert.Equal(new[] { 2, 3, 1 }, new[] { before.InvoiceCount, before.EventCount, before.NumberSeriesCount });
                // The reset reports how much it removed and where it saved the backup.
                JournalResetSummary reset = InvoiceJournalStore.ResetTestJournal();

                Assert.Equal(2, reset.InvoiceCount);
                Assert.Equal("ok", InvoiceJournalStore.DatabaseIntegrityCheck(reset.BackupPath));
                // The backup passes the integrity check and still holds both invoice entries.
                Assert.Equal(2, JournalTestFolder.Count(reset.BackupPath, "invoices"));
                JournalResetSummary after = InvoiceJournalStore.GetTestJournalResetSummary();
                Assert.Equal(new[] { 0, 0, 0 }, new[] { after.InvoiceCount, after.EventCount, after.NumberSeriesCount });
                Assert.Equal("AR-", InvoiceManagementPreferences.Get("number.prefix", "RE-{JJJJ}-", null, SettingsStorageScope.Central));
                // With the journal empty the series restarts at RE-2025-0001.
                Assert.Equal("RE-2025-0001", InvoiceJournalStore.PreviewNextNumber(invoice, "RE-{JJJJ}-", 4, 1));
            }
        }

        [Fact]
        public void IntegrityCheckReportsAFileThatIsNoDatabase()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                string path = Path.Combine(folder.Root, "kaputt.db");
                // Plain text padded to 4096 characters; the check must report anything other than
                // "ok" for it.
                File.WriteAllText(path, "Dies ist keine Datenbank, sondern nur Text, der lang genug ist, um einen Kopf zu haben. ".PadRight(4096, 'x'));
                Assert.NotEqual("ok", InvoiceJournalStore.DatabaseIntegrityCheck(path));
            }
        }
    }
}
