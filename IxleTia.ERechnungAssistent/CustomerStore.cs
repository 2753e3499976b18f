/*
 * Keeps customers in a customers table inside the invoice journal's database and exports them as
 * CSV. Every read or write opens a new connection through InvoiceJournalStore and holds
 * ScopedSettingsStore.DatabaseLock while it is open. Opening a connection creates the table when
 * it is missing, so no separate setup call is needed. Search loads all rows and filters them in
 * memory. Save cleans and checks the input, then checks for duplicates and writes the row inside a
 * single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Stored customers, in the same database file as the invoice journal.
    /// </summary>
    internal static class CustomerStore
    {
        /// <summary>
        /// The column order here fixes the reader indices 0 to 11 used in Read.
        /// </summary>
        private const string SelectColumns = "SELECT id, customer_number, name, street, postcode, city, country_code, vat_id, email, buyer_reference, "
            + "payment_terms_days, archived FROM customers";

        /// <summary>
        /// Customers whose name, customer number, postcode, city or e-mail contain the text
        /// (ignoring case), sorted by name. A blank text lists all.
        /// </summary>
        internal static List<CustomerRecord> Search(string text, bool includeArchived)
        {
            // A null text becomes empty and is trimmed, so a text of only spaces lists every
            // customer.
            string query = (text ?? "").Trim();
            // Archived rows are dropped unless includeArchived is set. Customers with the same
            // name are then ordered by customer number.
            return ReadAll()
                .Where(record => includeArchived || !record.Archived)
                .Where(record => query.Length == 0 || new[] { record.Name, record.CustomerNumber, record.Postcode, record.City, record.Email }
                    .Any(value => (value ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .OrderBy(record => record.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(record => record.CustomerNumber, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checks the editor's required fields and the payment term, gives a new customer an id and,
        /// when blank, a customer number, and refuses a customer that repeats a stored one (same
        /// customer number, or same name and postcode). Returns the stored record.
        /// </summary>
        internal static CustomerRecord Save(CustomerRecord customer)
        {
            // Changes are made to a copy, so the caller's object keeps its values. The copy is
            // returned with the generated id and number filled in.
            CustomerRecord record = customer.Copy();
            record.Id = (record.Id ?? "").Trim();
            record.CustomerNumber = (record.CustomerNumber ?? "").Trim();
            record.Name = (record.Name ?? "").Trim();
            record.Street = (record.Street ?? "").Trim();
            record.Postcode = (record.Postcode ?? "").Trim();
            record.City = (record.City ?? "").Trim();
            // The country code is also upper-cased, so " de " is stored as "DE".
            record.CountryCode = (record.CountryCode ?? "").Trim().ToUpperInvariant();
            record.VatId = (record.VatId ?? "").Trim();
            record.Email = (record.Email ?? "").Trim();
            record.BuyerReference = (record.BuyerReference ?? "").Trim();

            // Every missing field is collected first, so one message names them all, for example
            // "Name, PLZ".
            List<string> missing = new List<string>();
            if (record.Name.Length == 0) missing.Add("Name");
            if (record.Street.Length == 0) missing.Add("Straße / Hausnummer");
            if (record.Postcode.Length == 0) missing.Add("PLZ");
            if (record.City.Length == 0) missing.Add("Ort");
            if (record.CountryCode.Length == 0) missing.Add("Land");
            if (missing.Count > 0)
                throw new InvalidOperationException("Bitte fülle alle Pflichtfelder aus: " + string.Join(", ", missing.ToArray()) + ".");
            // Both limits are inclusive: 0 and 3650 are accepted, while -1 and 3651 are refused.
            if (record.PaymentTermsDays < 0 || record.PaymentTermsDays > 3650)
                throw new InvalidOperationException("Das Zahlungsziel muss eine ganze Zahl zwischen 0 und 3650 sein.");

            // Under the shared lock and one transaction, no other Save that uses this lock can
            // insert a row between the duplicate check and the write.
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = Open())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    // Leaving out the row with the record's own id lets an edited customer keep
                    // its own number, name and postcode.
                    List<CustomerRecord> others = Read(connection, transaction).Where(item => item.Id != record.Id).ToList();
                    // A blank number skips this check because a fresh number is generated further
                    // down.
                    CustomerRecord sameNumber = record.CustomerNumber.Length == 0 ? null
                        : others.FirstOrDefault(item => string.Equals(item.CustomerNumber, record.CustomerNumber, StringComparison.CurrentCultureIgnoreCase));
                    // Archived customers still block the number; the message says so through
                    // ArchivedNote.
                    if (sameNumber != null)
                        throw new InvalidOperationException("Die Kundennummer „" + record.CustomerNumber + "“ ist bereits für „" + sameNumber.Name + "“" + ArchivedNote(sameNumber) + " vergeben.");
                    // Name and postcode must both match, ignoring case. For example, "Muster GmbH"
                    // with postcode 12345 is refused if "muster gmbh" with 12345 is already
                    // stored.
                    CustomerRecord sameCustomer = others.FirstOrDefault(item =>
                        string.Equals(item.Name, record.Name, StringComparison.CurrentCultureIgnoreCase)
                        && string.Equals(item.Postcode, record.Postcode, StringComparison.CurrentCultureIgnoreCase));
                    if (sameCustomer != null)
                        throw new InvalidOperationException("Der Kunde „" + sameCustomer.Name + "“ (PLZ " + sameCustomer.Postcode + ", Kundennummer "
                            + sameCustomer.CustomerNumber + ")" + ArchivedNote(sameCustomer) + " ist bereits gespeichert.");

                    // The id is assigned only after all checks pass. The "N" format gives 32 hex
                    // digits with no hyphens.
                    if (record.Id.Length == 0) record.Id = Guid.NewGuid().ToString("N");
                    // The number is worked out from the rows read in this same transaction.
                    if (record.CustomerNumber.Length == 0) record.CustomerNumber = NextCustomerNumber(others);
                    // INSERT OR REPLACE on the primary key id overwrites the existing row when
                    // editing. The timestamp uses the round-trip "O" format in UTC.
                    InvoiceJournalStore.Execute(connection, transaction,
                        "INSERT OR REPLACE INTO customers(id, customer_number, name, street, postcode, city, country_code, vat_id, email, buyer_reference, " +
                        "payment_terms_days, archived, updated_utc) VALUES(@id, @number, @name, @street, @postcode, @city, @country, @vat, @email, @reference, " +
                        "@days, @archived, @updated)",
                        "@id", record.Id, "@number", record.CustomerNumber, "@name", record.Name, "@street", record.Street, "@postcode", record.Postcode,
                        "@city", record.City, "@country", record.CountryCode, "@vat", record.VatId, "@email", record.Email, "@reference", record.BuyerReference,
                        "@days", record.PaymentTermsDays, "@archived", record.Archived ? 1 : 0,
                        "@updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    // If any check above throws, the transaction is disposed without Commit and
                    // nothing is written.
                    transaction.Commit();
                }
            }
            return record;
        }

        /// <summary>
        /// Runs without a transaction and skips the duplicate checks. An unknown or null id, which
        /// is turned into "", simply matches no row.
        /// </summary>
        internal static void SetArchived(string id, bool archived)
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                using (SQLiteConnection connection = Open())
                    InvoiceJournalStore.Execute(connection, null, "UPDATE customers SET archived=@archived, updated_utc=@updated WHERE id=@id",
                        "@archived", archived ? 1 : 0, "@updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), "@id", id ?? "");
            }
        }

        /// <summary>
        /// Writes the records as CSV for German Excel: semicolons, UTF-8 with byte order mark,
        /// fields quoted where needed.
        /// </summary>
        internal static void ExportCsv(string path, IEnumerable<CustomerRecord> records)
        {
            StringBuilder csv = new StringBuilder();
            // The header order must match the order of the values array below.
            csv.Append("Kundennummer;Name;Straße / Hausnummer;PLZ;Ort;Land;USt-IdNr.;E-Mail;Leitweg-ID / Referenz;Zahlungsziel (Tage);Archiviert\r\n");
            // A null sequence produces a file that holds only the header line.
            foreach (CustomerRecord record in records ?? Enumerable.Empty<CustomerRecord>())
            {
                string[] values =
                {
                    record.CustomerNumber, record.Name, record.Street, record.Postcode, record.City, record.CountryCode, record.VatId,
                    record.Email, record.BuyerReference, record.PaymentTermsDays.ToString(CultureInfo.InvariantCulture), record.Archived ? "Ja" : "Nein"
                };
                // The payment term is written in invariant culture and the flag as Ja or Nein.
                // Each line ends with CRLF.
                csv.Append(string.Join(";", values.Select(Quote).ToArray())).Append("\r\n");
            }
            // UTF8Encoding(true) writes the byte order mark. An existing file at the path is
            // overwritten.
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        }

        private static string Quote(string value)
        {
            string text = value ?? "";
            // A field is quoted only when it contains a semicolon, a quote, CR or LF.
            if (text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return text;
            // Inner quotes are doubled, so a"b becomes "a""b".
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private static string ArchivedNote(CustomerRecord record)
        {
            return record.Archived ? " (archiviert)" : "";
        }

        /// <summary>K-00001 upwards, one past the highest number of that form.</summary>
        private static string NextCustomerNumber(IEnumerable<CustomerRecord> others)
        {
            // Example: from K-00007, k-00012, K-12a and X-99, only the first two parse, so highest
            // is 12 and the result is K-00013. With no matching numbers the result is K-00001.
            long highest = 0;
            foreach (CustomerRecord item in others)
            {
                long value;
                // NumberStyles.None rejects signs and spaces, so "K- 5" and "K-+5" are ignored. A
                // value too large for long fails TryParse and is skipped.
                if (item.CustomerNumber.StartsWith("K-", StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(item.CustomerNumber.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                    highest = Math.Max(highest, value);
            }
            // "00000" only sets a minimum width: after K-99999 comes K-100000.
            return "K-" + (highest + 1).ToString("00000", CultureInfo.InvariantCulture);
        }

        private static List<CustomerRecord> ReadAll()
        {
            lock (ScopedSettingsStore.DatabaseLock)
            {
                // The list is fully read before the connection is disposed, so the caller never
                // touches a closed reader.
                using (SQLiteConnection connection = Open()) return Read(connection, null);
            }
        }

        private static SQLiteConnection Open()
        {
            // The caller owns the returned connection and must dispose it; every caller here wraps
            // it in using.
            SQLiteConnection connection = InvoiceJournalStore.OpenConnection();
            // This runs on each open and does nothing once the table exists.
            InvoiceJournalStore.Execute(connection, null,
                "CREATE TABLE IF NOT EXISTS customers (id TEXT PRIMARY KEY NOT NULL, customer_number TEXT NOT NULL, name TEXT NOT NULL, street TEXT NOT NULL, " +
                "postcode TEXT NOT NULL, city TEXT NOT NULL, country_code TEXT NOT NULL, vat_id TEXT NOT NULL, email TEXT NOT NULL, buyer_reference TEXT NOT NULL, " +
                "payment_terms_days INTEGER NOT NULL, archived INTEGER NOT NULL, updated_utc TEXT NOT NULL);");
            return connection;
        }

        private static List<CustomerRecord> Read(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            List<CustomerRecord> records = new List<CustomerRecord>();
            // A transaction is passed only from Save, so the read sees the same state that the
            // following write relies on.
            using (SQLiteCommand command = InvoiceJournalStore.Command(connection, transaction, SelectColumns))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    CustomerRecord record = new CustomerRecord();
                    record.Id = reader.GetString(0);
                    record.CustomerNumber = reader.GetString(1);
                    record.Name = reader.GetString(2);
                    record.Street = reader.GetString(3);
                    record.Postcode = reader.GetString(4);
                    record.City = reader.GetString(5);
                    record.CountryCode = reader.GetString(6);
                    record.VatId = reader.GetString(7);
                    record.Email = reader.GetString(8);
                    record.BuyerReference = reader.GetString(9);
                    // Convert accepts whatever numeric type the reader returns for these INTEGER
                    // columns.
                    record.PaymentTermsDays = Convert.ToInt32(reader.GetValue(10), CultureInfo.InvariantCulture);
                    // Any non-zero stored value counts as archived; SetArchived and Save store
                    // only 1 or 0.
                    record.Archived = Convert.ToInt64(reader.GetValue(11), CultureInfo.InvariantCulture) != 0;
                    records.Add(record);
                }
            }
            return records;
        }
    }
}
