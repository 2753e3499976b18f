/*
 * Stores settings either in a central SQLite database in a per-user data directory or inside the
 * open Excel workbook as a custom XML part. Get and Set choose the store by scope. Central keys
 * take the form "settings.category.key", while workbook entries are Value elements matched
 * case-insensitively on their category and key attributes. The scope chosen for each category is
 * itself kept centrally under "scope.category". Central reads and writes hold a shared lock, and
 * each one makes sure the database and table exist before opening its own connection.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IxleTia.ERechnungAssistent
{
    internal static class ScopedSettingsStore
    {
        /// <summary>
        /// Reading and writing both find the settings part by exact ordinal comparison with this
        /// URI, so changing it leaves parts already saved in workbooks unread.
        /// </summary>
        internal const string WorkbookNamespace = "urn:ixletia:tabellenfaktura:settings:v1";
        internal const string DatabaseFileName = "tabellenfaktura.db";
        /// <summary>
        /// GetCentral and SetCentral hold this lock around schema creation and the query, so
        /// central accesses within this process run one at a time.
        /// </summary>
        internal static readonly object DatabaseLock = new object();

        /// <summary>
        /// Builds the German label shown for the workbook. If reading Name fails, or the name is
        /// blank, the plain label is returned. For example, Name "Rechnung.xlsx" yields "diese
        /// Excel-Datei („Rechnung.xlsx“)".
        /// </summary>
        internal static string WorkbookCaption(dynamic workbook)
        {
            try
            {
                string name = Convert.ToString(workbook == null ? null : workbook.Name, CultureInfo.CurrentCulture) ?? "";
                return string.IsNullOrWhiteSpace(name) ? "diese Excel-Datei" : "diese Excel-Datei („" + name + "“)";
            }
            catch { return "diese Excel-Datei"; }
        }

        internal static SettingsStorageOption[] Options(dynamic workbook)
        {
            return new[]
            {
                new SettingsStorageOption(SettingsStorageScope.Central, "Zentral – für alle Excel-Dateien"),
                new SettingsStorageOption(SettingsStorageScope.Workbook, "Nur in " + WorkbookCaption(workbook))
            };
        }

        /// <summary>
        /// The fallback is only used when no row exists. A stored value other than "workbook"
        /// (compared case-insensitively) maps to Central even when the fallback is Workbook.
        /// </summary>
        internal static SettingsStorageScope GetSelectedScope(string category, SettingsStorageScope fallback)
        {
            string value = GetCentral("scope." + category, fallback == SettingsStorageScope.Workbook ? "workbook" : "central");
            return string.Equals(value, "workbook", StringComparison.OrdinalIgnoreCase) ? SettingsStorageScope.Workbook : SettingsStorageScope.Central;
        }

        internal static void SetSelectedScope(string category, SettingsStorageScope scope)
        {
            SetCentral("scope." + category, scope == SettingsStorageScope.Workbook ? "workbook" : "central");
        }

        /// <summary>
        /// Any scope other than Workbook reads from the central store.
        /// </summary>
        internal static string Get(string category, string key, string fallback, dynamic workbook, SettingsStorageScope scope)
        {
            if (scope != SettingsStorageScope.Workbook) return GetCentral("settings." + category + "." + key, fallback);
            return GetWorkbook(workbook, category, key, fallback);
        }

        internal static void Set(string category, string key, string value, dynamic workbook, SettingsStorageScope scope)
        {
            if (scope == SettingsStorageScope.Workbook)
            {
                SetWorkbook(workbook, category, key, value);
                return;
            }

            SetCentral("settings." + category + "." + key, value);
        }

        /// <summary>
        /// The marker is passed as the fallback so that a missing entry can be told apart from an
        /// entry with an empty value. A null workbook or a failed read also returns the fallback,
        /// so those cases report false.
        /// </summary>
        internal static bool HasWorkbookValue(dynamic workbook, string category, string key)
        {
            const string NoEntryMarker = "{7840C07B-3D83-4A90-B13B-0ABFE80927A1}";
            return !string.Equals(
                GetWorkbook(workbook, category, key, NoEntryMarker),
                NoEntryMarker,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The environment variable, when set, overrides the default location. A relative value is
        /// resolved against the current directory by GetFullPath.
        /// </summary>
        internal static string DataDirectory
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("TABELLENFAKTURA_DATA_DIRECTORY");
                if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IxleTia GmbH", "TabellenFaktura", "Daten");
            }
        }

        internal static string ConnectionString
        {
            // Pooling is off, so disposing each connection closes the database file. The file uses
            // WAL journaling with full synchronous writes.
            get { return "Data Source=" + Path.Combine(DataDirectory, DatabaseFileName) + ";Version=3;Pooling=False;Journal Mode=WAL;Synchronous=Full;"; }
        }

        /// <summary>
        /// Every step is idempotent: the directory, file and table are created only if missing.
        /// This is why it can run before every central read and write.
        /// </summary>
        internal static void EnsureCentralStore()
        {
            Directory.CreateDirectory(DataDirectory);
            string database = Path.Combine(DataDirectory, DatabaseFileName);
            if (!File.Exists(database)) SQLiteConnection.CreateFile(database);
            using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE IF NOT EXISTS app_settings (setting_key TEXT PRIMARY KEY NOT NULL, setting_value TEXT NOT NULL);";
                    command.ExecuteNonQuery();
                }
            }
        }

        internal static string GetCentral(string key, string fallback)
        {
            lock (DatabaseLock)
            {
                EnsureCentralStore();
                using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand("SELECT setting_value FROM app_settings WHERE setting_key=@key", connection))
                    {
                        // A null key is looked up as the empty string, so it shares a row with the
                        // key "".
                        command.Parameters.AddWithValue("@key", key ?? "");
                        object value = command.ExecuteScalar();
                        // A missing row yields the fallback. Because the column is NOT NULL, any
                        // stored row comes back as its string value.
                        return value == null || value == DBNull.Value ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        private static void SetCentral(string key, string value)
        {
            lock (DatabaseLock)
            {
                EnsureCentralStore();
                using (SQLiteConnection connection = new SQLiteConnection(ConnectionString))
                {
                    connection.Open();
                    // INSERT OR REPLACE on the primary key updates an existing key in place or
                    // adds a new one. A null value is stored as "" to satisfy NOT NULL.
                    using (SQLiteCommand command = new SQLiteCommand("INSERT OR REPLACE INTO app_settings(setting_key,setting_value) VALUES(@key,@value)", connection))
                    {
                        command.Parameters.AddWithValue("@key", key ?? "");
                        command.Parameters.AddWithValue("@value", value ?? "");
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Every exception is swallowed, including the read error raised by ReadWorkbookDocument,
        /// so callers get the fallback instead. When several elements match, the first one wins.
        /// </summary>
        private static string GetWorkbook(dynamic workbook, string category, string key, string fallback)
        {
            if (workbook == null) return fallback;
            try
            {
                XDocument document = ReadWorkbookDocument(workbook);
                XNamespace ns = WorkbookNamespace;
                XElement node = document.Root == null ? null : document.Root.Elements(ns + "Value")
                    .FirstOrDefault(item => string.Equals((string)item.Attribute("category"), category, StringComparison.OrdinalIgnoreCase)
                        && string.Equals((string)item.Attribute("key"), key, StringComparison.OrdinalIgnoreCase));
                return node == null ? fallback : node.Value;
            }
            catch { return fallback; }
        }

        private static void SetWorkbook(dynamic workbook, string category, string key, string value)
        {
            // Unlike GetWorkbook, this method throws when no workbook is given and lets read
            // errors propagate, so a write never silently drops stored entries.
            if (workbook == null) throw new InvalidOperationException("Für die Speicherung in einer Excel-Datei muss eine Arbeitsmappe geöffnet sein.");
            XNamespace ns = WorkbookNamespace;
            XDocument document = ReadWorkbookDocument(workbook);
            if (document.Root == null) document.Add(new XElement(ns + "Settings", new XAttribute("version", "1.0")));
            XElement node = document.Root.Elements(ns + "Value").FirstOrDefault(item =>
                string.Equals((string)item.Attribute("category"), category, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)item.Attribute("key"), key, StringComparison.OrdinalIgnoreCase));
            if (node == null)
            {
                // A new entry is appended when none matches, with a null category or key stored as
                // "".
                node = new XElement(ns + "Value", new XAttribute("category", category ?? ""), new XAttribute("key", key ?? ""));
                document.Root.Add(node);
            }
            node.Value = value ?? "";
            WriteWorkbookDocument(workbook, document);
        }

        private static XDocument ReadWorkbookDocument(dynamic workbook)
        {
            XNamespace ns = WorkbookNamespace;
            try
            {
                dynamic parts = workbook.CustomXMLParts;
                // CustomXMLParts is indexed from 1. The first part whose namespace matches is
                // parsed, and any later matching parts are ignored.
                for (int index = 1; index <= parts.Count; index++)
                {
                    dynamic part = parts.Item(index);
                    if (Convert.ToString(part.NamespaceURI, CultureInfo.InvariantCulture) == WorkbookNamespace)
                        return XDocument.Parse(Convert.ToString(part.XML, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception exception)
            {
                // An unreadable or unparsable part throws, so no write replaces it and loses its
                // entries; GetWorkbook falls back instead.
                throw new InvalidOperationException("Die Einstellungen dieser Excel-Datei konnten nicht gelesen werden: " + exception.Message, exception);
            }
            // A missing part reads as an empty settings document.
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement(ns + "Settings", new XAttribute("version", "1.0")));
        }

        private static void WriteWorkbookDocument(dynamic workbook, XDocument document)
        {
            dynamic parts = workbook.CustomXMLParts;
            // The loop walks backwards so that each Delete does not shift the indices of parts not
            // yet visited. Every matching part, duplicates included, is removed before the single
            // rewritten part is added.
            for (int index = parts.Count; index >= 1; index--)
            {
                dynamic part = parts.Item(index);
                if (Convert.ToString(part.NamespaceURI, CultureInfo.InvariantCulture) == WorkbookNamespace) part.Delete();
            }
            parts.Add(document.ToString(SaveOptions.DisableFormatting));
            // Marking the workbook unsaved makes Excel treat the changed custom XML as an unsaved
            // change.
            workbook.Saved = false;
        }
    }
}
