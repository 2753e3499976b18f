/*
 * Keeps a local SQLite journal of invoices, their events and per-series number counters inside the
 * settings database of ScopedSettingsStore. Every entry method takes
 * ScopedSettingsStore.DatabaseLock, opens a fresh connection through OpenConnection (which first
 * creates any missing tables), and wraps its writes in one transaction. PreviewNextNumber computes
 * a number without writing. ReserveNextNumber recomputes that number inside a transaction,
 * compares it with the number the user saw, advances the counter and stores a reserved row.
 * RecordFinishedInvoice then turns that row final, or writes a new one, and refuses a number that
 * is already final. The snapshot, integrity check, restore and test-reset methods work on the
 * database file as a whole, while Command, Execute, Scalar and Read turn name/value pairs and
 * result rows into SQL parameters and records.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// The local invoice journal: invoices (reserved and final), their events and the number
    /// series, kept in the same database file as ScopedSettingsStore.
    /// </summary>
    internal static class InvoiceJournalStore
    {
        /// <summary>
        /// These are the values of the status column, and Find matches them exactly. A reserved row
        /// becomes final when RecordFinishedInvoice rewrites it under the same id.
        /// </summary>
        internal const string StatusReserved = "reserved";
        internal const string StatusFinal = "final";

        /// <summary>
        /// The column order here is the index order that Read uses (0 is id, 20 is rules_version),
        /// so adding a column means changing both places. Callers append a WHERE or ORDER BY tail.
        /// </summary>
        private const string SelectColumns = "SELECT id, seller_key, series_key, invoice_number, buyer_name, invoice_date, total, currency, format, status, "
            + "output_path, source_workbook_path, file_sha256, structured_data_sha256, validation_status, created_utc, finalized_utc, "
            + "document_kind, previous_invoice_number, app_version, rules_version FROM invoices";

        /// <summary>
        /// This is the same file ScopedSettingsStore uses for settings, and
        /// ReplaceDatabaseFromBackup overwrites this path.
        /// </summary>
        internal static string DatabasePath
        {
            get { return Path.Combine(ScopedSettingsStore.DataDirectory, ScopedSettingsStore.DatabaseFileName); }
        }

        /// <summary>The suggested archive root, in the user's documents.</summary>
        internal static string DefaultArchiveDirectory
        {
            // This is only a suggestion; nothing in this class creates the folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TabellenFaktura", "Rechnungsarchiv"); }
        }

        /// <summary>
        /// Opens the live database of ScopedSettingsStore, creating the folder, the file, the
        /// settings table and every journal table first. Callers hold ScopedSettingsStore.DatabaseLock.
        /// </summary>
        internal static SQLiteConnection OpenConnection()
        {
            // The folder, the file and the settings table must exist before the connection opens,
            // so the statements below only add the journal tables.
            ScopedSettingsStore.EnsureCentralStore();
            SQLiteConnection connection = new SQLiteConnection(ScopedSettingsStore.ConnectionString);
            connection.Open();
            // These IF NOT EXISTS statements run on every open, so a fresh or restored database
            // gets its journal tables without a separate setup step, and existing tables are left
            // untouched. The (seller_key, invoice_number) index serves the lookups in NextNumber
            // and Find. Every text column except finalized_utc is NOT NULL, which is why the
            // writers turn missing values into "".
            Execute(connection, null,
                "CREATE TABLE IF NOT EXISTS invoices (id TEXT PRIMARY KEY NOT NULL, seller_key TEXT NOT NULL, series_key TEXT NOT NULL, " +
                "invoice_number TEXT NOT NULL, buyer_name TEXT NOT NULL, invoice_date TEXT NOT NULL, total TEXT NOT NULL, currency TEXT NOT NULL, " +
                "format TEXT NOT NULL, status TEXT NOT NULL, output_path TEXT NOT NULL, source_workbook_path TEXT NOT NULL, file_sha256 TEXT NOT NULL, " +
                "structured_data_sha256 TEXT NOT NULL, validation_status TEXT NOT NULL, created_utc TEXT NOT NULL, finalized_utc TEXT NULL, " +
                "document_kind TEXT NOT NULL, previous_invoice_number TEXT NOT NULL, app_version TEXT NOT NULL, rules_version TEXT NOT NULL);" +
                "CREATE INDEX IF NOT EXISTS invoices_number ON invoices(seller_key, invoice_number);" +
                "CREATE TABLE IF NOT EXISTS invoice_events (id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_id TEXT NOT NULL, event_type TEXT NOT NULL, " +
                "detail TEXT NOT NULL, created_utc TEXT NOT NULL);" +
                "CREATE TABLE IF NOT EXISTS number_series (series_key TEXT PRIMARY KEY NOT NULL, seller_key TEXT NOT NULL, prefix TEXT NOT NULL, " +
                "digits INTEGER NOT NULL, next_number INTEGER NOT NULL, updated_utc TEXT NOT NULL);");
            return connection;
        }

        /// <summary>
        /// This passes straight through to the central settings of ScopedSettingsStore.
        /// </summary>
        internal static string GetSetting(string key, string fallback)
        {
            return ScopedSettingsStore.GetCentral(key, fallback);
        }

        /// <summary>
        /// It runs without a transaction and writes nothing, so a reservation made in between can
        /// make the result stale; ReserveNextNumber catches that through expectedNumber.
        /// </summary>
        internal static string PreviewNextNumber(InvoiceData invoice, string prefix, int digits, int start)
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                {
                    // Only the formatted number is needed for display, so the numeric part is
                    // discarded.
                    long number;
                    return NextNumber(connection, null, invoice, prefix, digits, start, out number);
                }
            }
        }

        /// <summary>
        /// Commits the next number of the series as a reserved journal entry. The number is never
        /// handed out again, even when the invoice is never finished. When the series moved on
        /// since the user confirmed expectedNumber, nothing is reserved.
        /// </summary>
        internal static NumberReservation ReserveNextNumber(InvoiceData invoice, string prefix, int digits, int start, string expectedNumber)
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    long number;
                    // The number is computed inside the transaction, so the counter read and the
                    // duplicate scan see the same state that the writes below then change.
                    string invoiceNumber = NextNumber(connection, transaction, invoice, prefix, digits, start, out number);
                    // The comparison is ordinal against the trimmed expected number, and a blank
                    // expectedNumber skips the check. Throwing before Commit leaves the
                    // transaction uncommitted when it is disposed, so nothing is reserved.
                    // Example: the user saw "RE0007", someone else took it meanwhile, NextNumber
                    // now yields "RE0008", and the message names both numbers.
                    if (!string.IsNullOrWhiteSpace(expectedNumber) && !string.Equals(invoiceNumber, expectedNumber.Trim(), StringComparison.Ordinal))
                        throw new InvalidOperationException("Die angezeigte Rechnungsnummer „" + expectedNumber.Trim() + "“ wurde inzwischen vergeben. Als nächste Nummer ist jetzt „"
                            + invoiceNumber + "“ vorgesehen. Bitte die Nummernvergabe erneut starten.");

                    string sellerKey = SellerKey(invoice);
                    string resolvedPrefix = ResolvePrefix(prefix, invoice);
                    // Because the series key joins the seller key with the resolved prefix, a year
                    // placeholder gives each year its own counter row.
                    string seriesKey = sellerKey + "|" + resolvedPrefix;
                    string now = Now();
                    // The counter is stored as number + 1 even when NextNumber skipped used
                    // numbers, so it jumps past them. INSERT OR REPLACE creates the series row on
                    // first use. digits is stored here, but NextNumber reads only next_number.
                    Execute(connection, transaction,
                        "INSERT OR REPLACE INTO number_series(series_key, seller_key, prefix, digits, next_number, updated_utc) VALUES(@series, @seller, @prefix, @digits, @next, @now)",
                        "@series", seriesKey, "@seller", sellerKey, "@prefix", resolvedPrefix, "@digits", digits, "@next", number + 1, "@now", now);

                    InvoiceJournalRecord record = new InvoiceJournalRecord();
                    // The id is a new random GUID written as 32 hex digits without hyphens.
                    record.Id = Guid.NewGuid().ToString("N");
                    record.SellerKey = sellerKey;
                    record.SeriesKey = seriesKey;
                    record.InvoiceNumber = invoiceNumber;
                    record.Status = StatusReserved;
                    CopyInvoice(record, invoice);
                    // created_utc is set to the same timestamp as the event below.
                    Insert(connection, transaction, record, now);
                    // The event detail is the reserved number itself.
                    AddEvent(connection, transaction, record.Id, "reserved", invoiceNumber, now);
                    // The reservation is returned only after Commit, so it is already durable when
                    // the caller receives it.
                    transaction.Commit();
                    return new NumberReservation { InvoiceId = record.Id, InvoiceNumber = invoiceNumber, SeriesKey = seriesKey };
                }
            }
        }

        /// <summary>
        /// Records a finished invoice as final: the reserved entry of the same seller and number
        /// turns final, or a new entry is written. A number that is already final for the seller
        /// raises DuplicateInvoiceException. The structured data is hashed as UTF-8 text.
        /// </summary>
        internal static void RecordFinishedInvoice(InvoiceData invoice, string format, string outputPath,
            string structuredData, string validationStatus, string sourceWorkbookPath, string appVersion, string rulesVersion)
        {
            // The number is trimmed but not passed through ResolvePrefix, so the invoice must
            // already carry the complete number.
            string invoiceNumber = invoice.InvoiceNumber.Trim();
            string sellerKey = SellerKey(invoice);
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    // Both lookups run inside the same transaction as the write. The final lookup
                    // is what stops a second finalization of the same number, and the existing row
                    // travels in the exception.
                    InvoiceJournalRecord record = Find(connection, transaction, sellerKey, invoiceNumber, StatusReserved);
                    InvoiceJournalRecord existing = Find(connection, transaction, sellerKey, invoiceNumber, StatusFinal);
                    if (existing != null) throw new DuplicateInvoiceException(existing);

                    DateTime utc = DateTime.UtcNow;
                    string now = Iso(utc);
                    // When there is no reserved row for this seller and number, a new row with a
                    // new id is written instead.
                    bool isNew = record == null;
                    if (isNew)
                    {
                        record = new InvoiceJournalRecord();
                        record.Id = Guid.NewGuid().ToString("N");
                        record.SellerKey = sellerKey;
                    }
                    record.InvoiceNumber = invoiceNumber;
                    CopyInvoice(record, invoice);
                    record.Format = format ?? "";
                    record.Status = StatusFinal;
                    record.OutputPath = outputPath ?? "";
                    record.SourceWorkbookPath = sourceWorkbookPath ?? "";
                    // The file is hashed only when a path is given and the file exists; otherwise
                    // "" is stored. HashFile reads the whole file while the lock is held.
                    record.FileSha256 = string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath) ? "" : HashFile(outputPath);
                    // The text is encoded as UTF-8 without a byte-order mark, so the hash covers
                    // only the text's own bytes. A null input gives "".
                    record.StructuredDataSha256 = structuredData == null ? "" : HashBytes(new UTF8Encoding(false).GetBytes(structuredData));
                    record.ValidationStatus = validationStatus ?? "";
                    record.AppVersion = appVersion ?? "";
                    record.RulesVersion = rulesVersion ?? "";
                    record.FinalizedUtc = utc;
                    // Reusing the reserved id makes INSERT OR REPLACE overwrite that row, and
                    // passing its CreatedUtc keeps the reservation time. A new row gets now
                    // instead.
                    Insert(connection, transaction, record, isNew ? now : Iso(record.CreatedUtc));
                    // The detail joins format and path with one space, for example "pdf
                    // C:\Archiv\RE0007.pdf".
                    AddEvent(connection, transaction, record.Id, "finalized", record.Format + " " + record.OutputPath, now);
                    transaction.Commit();
                }
            }
        }

        /// <summary>The entry that already made this number final for the seller, or null.</summary>
        internal static InvoiceJournalRecord FindFinal(string sellerKey, string invoiceNumber)
        {
            // This read uses no transaction, so it is only a check ahead of time;
            // RecordFinishedInvoice repeats the same lookup inside its own transaction.
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                    return Find(connection, null, sellerKey, invoiceNumber, StatusFinal);
            }
        }

        /// <summary>
        /// Newest rows come first. UTC timestamps written in the "O" format have a fixed width, so
        /// sorting them as text matches their time order. Rows with the same timestamp are ordered
        /// by number text, descending.
        /// </summary>
        internal static List<InvoiceJournalRecord> ListInvoices()
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                    return Read(connection, null, " ORDER BY created_utc DESC, invoice_number DESC");
            }
        }

        internal static void UpdateOutputPath(string invoiceId, string outputPath)
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    // The id is not checked first: an unknown id updates zero rows but still gets
                    // an event. Nulls are stored as "".
                    Execute(connection, transaction, "UPDATE invoices SET output_path=@path WHERE id=@id", "@path", outputPath ?? "", "@id", invoiceId ?? "");
                    AddEvent(connection, transaction, invoiceId ?? "", "output-path", outputPath ?? "", Now());
                    transaction.Commit();
                }
            }
        }

        /// <summary>Lower-case hex SHA-256 of the file's bytes.</summary>
        internal static string HashFile(string path)
        {
            // The file is streamed rather than loaded whole, and File.OpenRead throws if the file
            // is missing or locked.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Writes a consistent copy of the live database (through SQLite's backup API) to
        /// targetPath, as a single file without a WAL journal.
        /// </summary>
        internal static void CreateSnapshot(string targetPath)
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                // GetFullPath comes first so that a bare file name resolves against the current
                // directory and GetDirectoryName returns a folder that can be created.
                string directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
                Directory.CreateDirectory(directory);
                using (SQLiteConnection source = OpenConnection())
                using (SQLiteConnection target = new SQLiteConnection("Data Source=" + targetPath + ";Version=3;Pooling=False;"))
                {
                    target.Open();
                    // A page count of -1 copies the whole database in one step. The backup API
                    // yields a consistent copy even while the source keeps part of its data in a
                    // WAL file.
                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                    // The copy is switched to rollback journaling so the snapshot stands alone as
                    // one .db file with no -wal or -shm companions.
                    Execute(target, null, "PRAGMA journal_mode=DELETE;");
                }
            }
        }

        /// <summary>Returns "ok" for a sound database file, otherwise SQLite's findings.</summary>
        internal static string DatabaseIntegrityCheck(string databasePath)
        {
            // A missing file is reported as a message rather than an exception, so callers treat
            // every return value as text.
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return "Die Datenbankdatei wurde nicht gefunden.";
            try
            {
                // FailIfMissing stops Open from creating an empty database if the file vanishes
                // after the check above.
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;Pooling=False;FailIfMissing=True;"))
                {
                    connection.Open();
                    List<string> findings = new List<string>();
                    // integrity_check returns a single "ok" row for a sound file and one row per
                    // problem otherwise. The rows are joined with "; ", and no rows at all yields
                    // "keine Antwort".
                    using (SQLiteCommand command = new SQLiteCommand("PRAGMA integrity_check", connection))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                        while (reader.Read()) findings.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
                    return findings.Count == 0 ? "keine Antwort" : string.Join("; ", findings.ToArray());
                }
            }
            catch (SQLiteException exception) { return exception.Message; }
        }

        /// <summary>
        /// Replaces the live database with the given file. The current database is first kept as
        /// a safety copy in the "Sicherungen" folder of the data directory; its path is returned
        /// ("" when there was no database yet). InvoiceBackupService.Restore has already checked
        /// the file's integrity.
        /// </summary>
        internal static string ReplaceDatabaseFromBackup(string backupDatabasePath)
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                string live = DatabasePath;
                string safetyCopy = "";
                // The safety copy is only made when a live file exists; otherwise "" is returned.
                // CreateSnapshot takes the same lock again, which a Monitor allows on the same
                // thread.
                if (File.Exists(live))
                {
                    safetyCopy = BackupFilePath("vor-Wiederherstellung");
                    CreateSnapshot(safetyCopy);
                }
                Directory.CreateDirectory(ScopedSettingsStore.DataDirectory);
                // The -wal and -shm files belong to the old database, so they are deleted before
                // the copy to keep SQLite from pairing them with the restored file.
                foreach (string suffix in new[] { "-wal", "-shm" })
                    if (File.Exists(live + suffix)) File.Delete(live + suffix);
                // The copy overwrites the live file. If the backup lacks journal tables, the next
                // OpenConnection creates them empty.
                File.Copy(backupDatabasePath, live, true);
                return safetyCopy;
            }
        }

        /// <summary>
        /// It counts what ResetTestJournal would delete, without changing anything.
        /// </summary>
        internal static JournalResetSummary GetTestJournalResetSummary()
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = OpenConnection())
                    return CountJournal(connection, null);
            }
        }

        /// <summary>
        /// Takes a database backup, then removes all invoices, events and number series in one
        /// transaction. Settings and customers stay.
        /// </summary>
        internal static JournalResetSummary ResetTestJournal()
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                // The snapshot is written before the transaction starts, so the state before the
                // reset is on disk before any row is deleted.
                string backupPath = BackupFilePath("vor-Testjournal-Reset");
                CreateSnapshot(backupPath);
                using (SQLiteConnection connection = OpenConnection())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    // Counting inside the same transaction as the deletes makes the summary match
                    // exactly what was removed.
                    JournalResetSummary summary = CountJournal(connection, transaction);
                    // Clearing number_series resets every counter, so the next reservation starts
                    // again at the caller's start value. The settings table is not touched.
                    Execute(connection, transaction, "DELETE FROM invoices; DELETE FROM invoice_events; DELETE FROM number_series;");
                    transaction.Commit();
                    summary.BackupPath = backupPath;
                    return summary;
                }
            }
        }

        private static JournalResetSummary CountJournal(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            JournalResetSummary summary = new JournalResetSummary();
            // COUNT(*) comes back as a 64-bit value, and Convert.ToInt32 narrows it.
            summary.InvoiceCount = Convert.ToInt32(Scalar(connection, transaction, "SELECT COUNT(*) FROM invoices"), CultureInfo.InvariantCulture);
            summary.EventCount = Convert.ToInt32(Scalar(connection, transaction, "SELECT COUNT(*) FROM invoice_events"), CultureInfo.InvariantCulture);
            summary.NumberSeriesCount = Convert.ToInt32(Scalar(connection, transaction, "SELECT COUNT(*) FROM number_series"), CultureInfo.InvariantCulture);
            return summary;
        }

        private static string BackupFilePath(string reason)
        {
            string directory = Path.Combine(ScopedSettingsStore.DataDirectory, "Sicherungen");
            Directory.CreateDirectory(directory);
            // The name uses local time down to the second, so two backups for the same reason
            // within one second would collide without the loop below.
            string name = reason + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(directory, name + ".db");
            // The loop appends _2, _3 and so on until the path is free, for example
            // "vor-Testjournal-Reset_<time>_2.db".
            for (int index = 2; File.Exists(path); index++) path = Path.Combine(directory, name + "_" + index.ToString(CultureInfo.InvariantCulture) + ".db");
            return path;
        }

        /// <summary>
        /// The next free number of the series: the stored counter, at least the first number, and
        /// past any number the seller already has in the journal.
        /// </summary>
        private static string NextNumber(SQLiteConnection connection, SQLiteTransaction transaction, InvoiceData invoice, string prefix, int digits, int start, out long number)
        {
            string sellerKey = SellerKey(invoice);
            string resolvedPrefix = ResolvePrefix(prefix, invoice);
            // A series with no stored row yet returns null here.
            object stored = Scalar(connection, transaction, "SELECT next_number FROM number_series WHERE series_key=@series", "@series", sellerKey + "|" + resolvedPrefix);
            // The counter never drops below start. A stored 5 with start 100 gives 100, a stored
            // 120 gives 120, and a missing row gives start.
            number = Math.Max(start, stored == null || stored == DBNull.Value ? start : Convert.ToInt64(stored, CultureInfo.InvariantCulture));
            while (true)
            {
                // digits only pads and never cuts, and values below 1 act as 1. With prefix "RE"
                // and digits 4, number 7 becomes "RE0007" and 12345 stays "RE12345".
                string candidate = resolvedPrefix + number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, digits), '0');
                // Any row with this number, reserved or final, blocks the candidate. The loop
                // counts up until it finds a free number, so numbers entered by hand into the
                // journal are skipped.
                object used = Scalar(connection, transaction, "SELECT COUNT(*) FROM invoices WHERE seller_key=@seller AND invoice_number=@number", "@seller", sellerKey, "@number", candidate);
                if (Convert.ToInt64(used, CultureInfo.InvariantCulture) == 0) return candidate;
                number++;
            }
        }

        /// <summary>{JJJJ} and {JJ} take the year of the invoice date, or of today while it is unset.</summary>
        internal static string ResolvePrefix(string prefix, InvoiceData invoice)
        {
            // DateTime.MinValue is treated as an unset invoice date.
            DateTime date = invoice == null || invoice.InvoiceDate == DateTime.MinValue ? DateTime.Today : invoice.InvoiceDate;
            // A null prefix becomes "". {JJJJ} is replaced by the four-digit year and {JJ} by its
            // last two digits, so "RE{JJ}-" with a year ending in 25 becomes "RE25-".
            return (prefix ?? "")
                .Replace("{JJJJ}", date.ToString("yyyy", CultureInfo.InvariantCulture))
                .Replace("{JJ}", date.ToString("yy", CultureInfo.InvariantCulture));
        }

        /// <summary>The seller's VAT id, else tax number, else name; upper case without spaces.</summary>
        internal static string SellerKey(InvoiceData invoice)
        {
            InvoiceParty seller = invoice == null ? null : invoice.Seller;
            // The VAT id wins over the tax number, and the tax number over the name. Only spaces
            // are removed, so "de 123 456" and "DE123456" give the same key but "DE-123456" does
            // not.
            string key = seller == null ? "" : !string.IsNullOrWhiteSpace(seller.VatId) ? seller.VatId
                : !string.IsNullOrWhiteSpace(seller.TaxNumber) ? seller.TaxNumber : seller.Name ?? "";
            return key.Replace(" ", "").ToUpperInvariant();
        }

        private static void CopyInvoice(InvoiceJournalRecord record, InvoiceData invoice)
        {
            // With a null invoice the record keeps whatever values it already holds.
            if (invoice == null) return;
            record.BuyerName = invoice.Buyer.Name ?? "";
            record.InvoiceDate = invoice.InvoiceDate;
            record.Total = invoice.GrandTotal;
            // A blank currency is stored as "EUR" and a blank document kind as "invoice".
            record.Currency = string.IsNullOrWhiteSpace(invoice.Currency) ? "EUR" : invoice.Currency;
            record.DocumentKind = string.IsNullOrWhiteSpace(invoice.DocumentKind) ? "invoice" : invoice.DocumentKind;
            record.PreviousInvoiceNumber = invoice.PreviousInvoiceNumber ?? "";
        }

        /// <summary>Writes the whole record; an entry with the same id is replaced.</summary>
        private static void Insert(SQLiteConnection connection, SQLiteTransaction transaction, InvoiceJournalRecord record, string createdUtc)
        {
            // Because the id is the primary key, rewriting an existing id replaces the whole row,
            // which is how a reserved entry turns final.
            Execute(connection, transaction,
                "INSERT OR REPLACE INTO invoices(id, seller_key, series_key, invoice_number, buyer_name, invoice_date, total, currency, format, status, output_path, " +
                "source_workbook_path, file_sha256, structured_data_sha256, validation_status, created_utc, finalized_utc, document_kind, previous_invoice_number, " +
                "app_version, rules_version) VALUES(@id, @seller, @series, @number, @buyer, @date, @total, @currency, @format, @status, @output, @source, " +
                "@fileHash, @dataHash, @validation, @created, @finalized, @kind, @previous, @app, @rules)",
                "@id", record.Id, "@seller", record.SellerKey, "@series", record.SeriesKey, "@number", record.InvoiceNumber, "@buyer", record.BuyerName,
                "@date", record.InvoiceDate == DateTime.MinValue ? "" : record.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "@total", record.Total.ToString(CultureInfo.InvariantCulture), "@currency", record.Currency, "@format", record.Format, "@status", record.Status,
                "@output", record.OutputPath, "@source", record.SourceWorkbookPath, "@fileHash", record.FileSha256, "@dataHash", record.StructuredDataSha256,
                "@validation", record.ValidationStatus, "@created", createdUtc,
                "@finalized", record.FinalizedUtc.HasValue ? (object)Iso(record.FinalizedUtc.Value) : DBNull.Value,
                "@kind", record.DocumentKind, "@previous", record.PreviousInvoiceNumber, "@app", record.AppVersion, "@rules", record.RulesVersion);
        }

        private static void AddEvent(SQLiteConnection connection, SQLiteTransaction transaction, string invoiceId, string eventType, string detail, string now)
        {
            // The autoincrement id keeps events in the order they were inserted.
            Execute(connection, transaction, "INSERT INTO invoice_events(invoice_id, event_type, detail, created_utc) VALUES(@invoice, @type, @detail, @now)",
                "@invoice", invoiceId, "@type", eventType, "@detail", detail ?? "", "@now", now);
        }

        private static InvoiceJournalRecord Find(SQLiteConnection connection, SQLiteTransaction transaction, string sellerKey, string invoiceNumber, string status)
        {
            return ReadOne(connection, transaction, " WHERE seller_key=@seller AND invoice_number=@number AND status=@status",
                "@seller", sellerKey, "@number", invoiceNumber, "@status", status);
        }

        private static InvoiceJournalRecord ReadOne(SQLiteConnection connection, SQLiteTransaction transaction, string where, params object[] parameters)
        {
            // LIMIT 1 has no ORDER BY here, so if several rows match, SQLite picks which one is
            // returned.
            List<InvoiceJournalRecord> records = Read(connection, transaction, where + " LIMIT 1", parameters);
            return records.Count == 0 ? null : records[0];
        }

        private static List<InvoiceJournalRecord> Read(SQLiteConnection connection, SQLiteTransaction transaction, string tail, params object[] parameters)
        {
            List<InvoiceJournalRecord> records = new List<InvoiceJournalRecord>();
            using (SQLiteCommand command = Command(connection, transaction, SelectColumns + tail, parameters))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    InvoiceJournalRecord record = new InvoiceJournalRecord();
                    record.Id = Text(reader, 0);
                    record.SellerKey = Text(reader, 1);
                    record.SeriesKey = Text(reader, 2);
                    record.InvoiceNumber = Text(reader, 3);
                    record.BuyerName = Text(reader, 4);
                    DateTime date;
                    // An empty or unparsable date or total leaves the record's default value in
                    // place.
                    if (DateTime.TryParseExact(Text(reader, 5), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) record.InvoiceDate = date;
                    decimal total;
                    if (decimal.TryParse(Text(reader, 6), NumberStyles.Number, CultureInfo.InvariantCulture, out total)) record.Total = total;
                    record.Currency = Text(reader, 7);
                    record.Format = Text(reader, 8);
                    record.Status = Text(reader, 9);
                    record.OutputPath = Text(reader, 10);
                    record.SourceWorkbookPath = Text(reader, 11);
                    record.FileSha256 = Text(reader, 12);
                    record.StructuredDataSha256 = Text(reader, 13);
                    record.ValidationStatus = Text(reader, 14);
                    // created_utc must parse, and a bad value throws and ends the whole read.
                    // RoundtripKind keeps the UTC kind that the trailing "Z" of the "O" format
                    // carries.
                    record.CreatedUtc = DateTime.Parse(Text(reader, 15), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    string finalized = Text(reader, 16);
                    if (finalized.Length > 0) record.FinalizedUtc = DateTime.Parse(finalized, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    record.DocumentKind = Text(reader, 17);
                    record.PreviousInvoiceNumber = Text(reader, 18);
                    record.AppVersion = Text(reader, 19);
                    record.RulesVersion = Text(reader, 20);
                    records.Add(record);
                }
            }
            return records;
        }

        private static string Text(SQLiteDataReader reader, int index)
        {
            // SQL NULL becomes "", and other values become culture-independent text.
            return reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        /// <summary>Parameters come as name/value pairs.</summary>
        internal static SQLiteCommand Command(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params object[] parameters)
        {
            // The caller owns the returned command and must dispose it.
            SQLiteCommand command = new SQLiteCommand(sql, connection, transaction);
            // Parameters are read in pairs. A trailing name without a value is ignored, and a null
            // value is sent as DBNull.
            for (int index = 0; index + 1 < parameters.Length; index += 2)
                command.Parameters.AddWithValue((string)parameters[index], parameters[index + 1] ?? DBNull.Value);
            return command;
        }

        internal static int Execute(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params object[] parameters)
        {
            // It returns the number of affected rows, as ExecuteNonQuery reports them.
            using (SQLiteCommand command = Command(connection, transaction, sql, parameters)) return command.ExecuteNonQuery();
        }

        internal static object Scalar(SQLiteConnection connection, SQLiteTransaction transaction, string sql, params object[] parameters)
        {
            // It returns null when the query yields no row, which NextNumber handles for a missing
            // series.
            using (SQLiteCommand command = Command(connection, transaction, sql, parameters)) return command.ExecuteScalar();
        }

        private static string HashBytes(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return ToHex(sha.ComputeHash(data));
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            // Each byte becomes two lower-case hex digits, so a 32-byte SHA-256 hash gives 64
            // characters.
            foreach (byte value in hash) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        private static string Now()
        {
            return Iso(DateTime.UtcNow);
        }

        private static string Iso(DateTime value)
        {
            // ToUniversalTime treats Local and Unspecified values as local time. For a UTC value,
            // "O" writes a fixed-width string with seven fractional digits and a trailing "Z".
            return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
