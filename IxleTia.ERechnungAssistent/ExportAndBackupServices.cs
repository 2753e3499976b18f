/*
 * Runs a bundled Java runtime as a child process to validate invoice files with the Mustang
 * command-line validator and to merge a PDF with its XML data through a helper class, capturing
 * output, exit code and timeouts in ProcessResult. It also packs the invoice database snapshot,
 * optionally the generated invoice files, and a JSON manifest into a ZIP backup, and can verify or
 * restore such backups. Verify and restore both extract into a fresh temporary folder, check
 * per-file SHA-256 hashes and the database integrity check, and delete that folder afterwards even
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
    }

    internal sealed class ProcessResult
    {
        /// <summary>
        /// Stays 0 when the process timed out, because the exit code is only read after a normal
        /// exit; callers must check TimedOut first.
        /// </summary>
        public int ExitCode;
        public string Output = "";
        public string Error = "";
        public bool TimedOut;
        /// <summary>
        /// Standard output and standard error joined by a line break and trimmed, so it is empty
        /// when both streams are empty.
        /// </summary>
        public string Combined => (Output + Environment.NewLine + Error).Trim();
    }

    internal sealed class ExportResult
    {
        public string PdfPath = "";
        public string XmlPath = "";
        public string ValidationLog = "";
    }

    /// <summary>
    /// Locates its tools relative to the folder of the running assembly, so the runtime folder and
    /// the tools folder must be deployed next to it.
    /// </summary>
    internal sealed class ZugferdService
    {
        private readonly string javaPath;
        private readonly string mustangPath;
        private readonly string helperPath;

        public ZugferdService()
        {
            string appRoot = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            javaPath = Path.Combine(appRoot, "runtime", "java", "bin", "java.exe");
            mustangPath = Path.Combine(appRoot, "tools", "Mustang-CLI-2.24.0.jar");
            helperPath = Path.Combine(appRoot, "tools", "java-helper");
        }

        /// <summary>
        /// Checks the Java executable, the validator jar and the compiled helper class in that
        /// order and throws for the first one missing; Validate and Combine call it before every
        /// run.
        /// </summary>
        public void CheckRuntime()
        {
            if (!File.Exists(javaPath))
                throw new FileNotFoundException("Die mitgelieferte Java-Laufzeit wurde nicht gefunden.", javaPath);
            if (!File.Exists(mustangPath))
                throw new FileNotFoundException("Der ZUGFeRD-Validator wurde nicht gefunden.", mustangPath);
            if (!File.Exists(Path.Combine(helperPath, "de", "ixletia", "erechnung", "AzZugferdCombiner.class")))
                throw new FileNotFoundException("Die lokale PDF/A-3-Komponente wurde nicht gefunden.");
        }

        public ProcessResult Validate(string path)
        {
            CheckRuntime();
            string arguments = "-Dfile.encoding=UTF-8 -jar " + Quote(mustangPath)
                + " --action validate --source " + Quote(path)
                + " --no-notices --disable-file-logging";
            // 180000 ms gives the validator three minutes before Run kills it.
            return Run(javaPath, arguments, 180000);
        }

        public ProcessResult Combine(string sourcePdf, string sourceXml, string outputPdf)
        {
            CheckRuntime();
            // The helper folder comes first on the classpath, with the validator jar after it,
            // joined by the platform path separator.
            string classpath = helperPath + Path.PathSeparator + mustangPath;
            // The helper class takes three positional arguments: source PDF, source XML and output
            // PDF, each quoted with Quote.
            string arguments = "-Dfile.encoding=UTF-8 -cp " + Quote(classpath) + " de.ixletia.erechnung.AzZugferdCombiner "
                + Quote(sourcePdf) + " " + Quote(sourceXml) + " " + Quote(outputPdf);
            return Run(javaPath, arguments, 180000);
        }

        public static bool IsValidationSuccessful(ProcessResult result)
        {
            // A missing result, a timeout or any non-zero exit code counts as failure before any
            // output is read.
            if (result == null || result.TimedOut || result.ExitCode != 0) return false;
            string text = result.Combined.ToLowerInvariant();
            // Output is lowercased first, so these markers match regardless of case; the bare
            // "invalid" test rejects any output that mentions the word at all.
            if (text.Contains("<summary status=\"invalid\"") || text.Contains("validation failed") || text.Contains("invalid")) return false;
            // Because a non-zero exit code was rejected above, any output free of the rejecting
            // markers yields true here.
            return text.Contains("<summary status=\"valid\"") || text.Contains("valid") || result.ExitCode == 0;
        }

        internal static ProcessResult Run(string executable, string arguments, int timeoutMilliseconds)
        {
            // Uses no working directory and no standard input, so the child inherits the current
            // directory and its input is not redirected.
            return Run(executable, arguments, timeoutMilliseconds, "", null);
        }

        internal static ProcessResult Run(string executable, string arguments, int timeoutMilliseconds, string workingDirectory, string standardInput)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = executable;
            info.Arguments = arguments;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Input is only redirected when text is given; null means the child gets no input
            // stream from this method.
            info.RedirectStandardInput = standardInput != null;
            // An empty or whitespace working directory leaves the default, the current directory
            // of this process.
            if (!string.IsNullOrWhiteSpace(workingDirectory)) info.WorkingDirectory = workingDirectory;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;

            ProcessResult result = new ProcessResult();
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            using (Process process = new Process())
            {
                process.StartInfo = info;
                // Output is collected through events rather than read synchronously, so a child
                // that fills both pipes cannot block while this method waits.
                process.OutputDataReceived += (sender, args) => { if (args.Data != null) output.AppendLine(args.Data); };
                process.ErrorDataReceived += (sender, args) => { if (args.Data != null) error.AppendLine(args.Data); };
                process.Start();
                // Asynchronous reading must begin before input is written and before waiting, or a
                // large output could stall the child.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (standardInput != null)
                {
                    // Input is written as raw UTF-8 bytes without a byte order mark, and the
                    // stream is closed so the child sees end of input.
                    byte[] data = new UTF8Encoding(false).GetBytes(standardInput);
                    process.StandardInput.BaseStream.Write(data, 0, data.Length);
                    process.StandardInput.BaseStream.Flush();
                    process.StandardInput.BaseStream.Close();
                }

                // On timeout the process is killed and any kill error is ignored; output gathered
                // up to that point is still returned.
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    result.TimedOut = true;
                    try { process.Kill(); } catch { }
                }
                else
                {
                    // The second wait without a timeout lets the asynchronous handlers finish
                    // reading the redirected streams before the builders are read.
                    process.WaitForExit();
                    result.ExitCode = process.ExitCode;
                }
            }
            result.Output = output.ToString();
            result.Error = error.ToString();
            return result;
        }

        internal static string Quote(string value)
        {
            // Wraps the value in double quotes and escapes inner quotes with a backslash; null
            // becomes an empty quoted argument. Example: C:\a b\x.pdf becomes "C:\a b\x.pdf".
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }

    internal sealed class BackupFileEntry
    {
        public string InvoiceId = "";
        public string InvoiceNumber = "";
        public string ArchiveEntry = "";
        public string OriginalPath = "";
        public string Sha256 = "";
    }

    /// <summary>
    /// The default Product and BackupFormat values are exactly what ReadManifest requires, so a
    /// manifest written by Create passes that check.
    /// </summary>
    internal sealed class BackupManifest
    {
        public string Product = "TabellenFaktura";
        public string BackupFormat = "1.0";
        public string AppVersion = "";
        public string CreatedUtc = "";
        public string Computer = "";
        public string User = "";
        /// <summary>
        /// True only when Create was asked to include invoice files; Files may still be empty if no
        /// record had an existing output file.
        /// </summary>
        public bool IncludesInvoiceFiles;
        public List<BackupFileEntry> Files = new List<BackupFileEntry>();
    }

    /// <summary>Ergebnis einer Sicherung.</summary>
    internal sealed class BackupResult
    {
        internal int InvoiceCount;
        internal int IncludedFileCount;
        /// <summary>
        /// Records whose output path is set but whose file no longer exists; Create skips them, and
        /// results from verify or restore always report 0.
        /// </summary>
        internal int MissingFileCount;
        /// <summary>
        /// Hash of the whole backup file, the same value Create writes to the .sha256.txt file next
        /// to it.
        /// </summary>
        internal string Sha256 = "";
    }

    internal static class InvoiceBackupService
    {
        /// <summary>
        /// Entry path inside the ZIP; Restore rebuilds the same relative path when locating the
        /// extracted database.
        /// </summary>
        private const string DatabaseEntryName = "data/tabellenfaktura.db";
        private const string ManifestEntryName = "manifest.json";

        /// <summary>Erstellt eine komplette Sicherung.</summary>
        internal static BackupResult Create(string destinationPath, bool includeInvoiceFiles)
        {
            // Checked before any folder is created or snapshot taken, so a blank path leaves
            // nothing behind.
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Es wurde keine Sicherungsdatei ausgewählt.", "destinationPath");

            string destinationDirectory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
            if (!Directory.Exists(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);

            // A unique folder per call, so parallel backups never share temporary files.
            string temporaryDirectory = Path.Combine(Path.GetTempPath(),
                "TabellenFaktura-Backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);
            string temporaryDatabase = Path.Combine(temporaryDirectory, ScopedSettingsStore.DatabaseFileName);
            string temporaryBackup = Path.Combine(temporaryDirectory, "backup.tfbackup");

            try
            {
                // The archive is built from a snapshot copy instead of the live database file.
                InvoiceJournalStore.CreateSnapshot(temporaryDatabase);
                List<InvoiceJournalRecord> records = InvoiceJournalStore.ListInvoices();
                BackupManifest manifest = new BackupManifest();
                manifest.AppVersion = LicenseService.CurrentVersion;
                manifest.CreatedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                manifest.Computer = Environment.MachineName;
                manifest.User = Environment.UserDomainName + "\\" + Environment.UserName;
                manifest.IncludesInvoiceFiles = includeInvoiceFiles;
                int missingFiles = 0;

                // The ZIP is built in the temporary folder first and copied over the destination
                // only once complete, so a failure midway leaves an existing backup at the
                // destination untouched.
                using (FileStream destination = new FileStream(temporaryBackup, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive archive = new ZipArchive(destination, ZipArchiveMode.Create, false, Encoding.UTF8))
                {
                    AddFile(archive, temporaryDatabase, DatabaseEntryName);
                    if (includeInvoiceFiles)
                    {
                        // Only records with a non-blank output path are considered; a path whose
                        // file is gone increments the missing count instead of failing the backup.
                        foreach (InvoiceJournalRecord record in records.Where(item => !string.IsNullOrWhiteSpace(item.OutputPath)))
                        {
                            if (!File.Exists(record.OutputPath)) { missingFiles++; continue; }
                            // Each file goes under a folder named after the invoice id, so equal
                            // file names from different invoices cannot collide. Example: id 7 and
                            // file RE:17.pdf give rechnungen/7/RE_17.pdf.
                            string entryName = "rechnungen/" + SafeSegment(record.Id) + "/" + SafeSegment(Path.GetFileName(record.OutputPath));
                            AddFile(archive, record.OutputPath, entryName);
                            manifest.Files.Add(new BackupFileEntry()
                            {
                                InvoiceId = record.Id,
                                InvoiceNumber = record.InvoiceNumber,
                                ArchiveEntry = entryName,
                                OriginalPath = record.OutputPath,
                                Sha256 = InvoiceJournalStore.HashFile(record.OutputPath)
                            });
                        }
                    }
                    // The manifest is written last, after every file has been added, so its Files
                    // list matches the entries in the archive.
                    string manifestJson = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(manifest);
                    ZipArchiveEntry manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                    using (StreamWriter writer = new StreamWriter(manifestEntry.Open(), new UTF8Encoding(false)))
                        writer.Write(manifestJson);
                }

                File.Copy(temporaryBackup, destinationPath, true);
                string hash = InvoiceJournalStore.HashFile(destinationPath);
                // Writes a companion line of the form hash, two spaces, file name, without a byte
                // order mark.
                File.WriteAllText(destinationPath + ".sha256.txt", hash + "  " + Path.GetFileName(destinationPath) + Environment.NewLine, new UTF8Encoding(false));
                return new BackupResult() { InvoiceCount = records.Count, IncludedFileCount = manifest.Files.Count, MissingFileCount = missingFiles, Sha256 = hash };
            }
            finally
            {
                // Cleanup errors are ignored so they cannot hide the result or the original
                // exception.
                try { Directory.Delete(temporaryDirectory, true); } catch { }
            }
        }

        internal static BackupResult Verify(string backupPath)
        {
            string temporaryDirectory = Path.Combine(Path.GetTempPath(), "TabellenFaktura-Verify-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);
            // Extracts everything so every hash and the database integrity check are really
            // tested; the temporary folder is removed afterwards.
            try { return ReadAndVerify(backupPath, temporaryDirectory, true); }
            finally { try { Directory.Delete(temporaryDirectory, true); } catch { } }
        }

        internal static BackupResult Restore(string backupPath, string restoredArchiveRoot)
        {
            string temporaryDirectory = Path.Combine(Path.GetTempPath(), "TabellenFaktura-Restore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);
            try
            {
                // Full verification runs before anything is replaced, so a damaged backup throws
                // before the current database is touched.
                BackupResult verified = ReadAndVerify(backupPath, temporaryDirectory, true);
                string databasePath = Path.Combine(temporaryDirectory, "data", "tabellenfaktura.db");
                // The database is replaced before the invoice files are copied, so
                // UpdateOutputPath below writes the new paths into the restored database.
                InvoiceJournalStore.ReplaceDatabaseFromBackup(databasePath);
                // Opens the archive a second time just to get the manifest entries; the files
                // themselves were already extracted by ReadAndVerify.
                BackupManifest manifest = ReadManifest(backupPath);
                string root = string.IsNullOrWhiteSpace(restoredArchiveRoot) ? InvoiceJournalStore.DefaultArchiveDirectory : restoredArchiveRoot;
                foreach (BackupFileEntry file in manifest.Files)
                {
                    string source = SafeCombine(temporaryDirectory, file.ArchiveEntry.Replace('/', Path.DirectorySeparatorChar));
                    // Restored files are grouped by invoice number, not by the id used inside the
                    // archive.
                    string targetDirectory = Path.Combine(root, SafeSegment(file.InvoiceNumber));
                    Directory.CreateDirectory(targetDirectory);
                    string target = Path.Combine(targetDirectory, SafeSegment(Path.GetFileName(file.ArchiveEntry)));
                    // An existing file at the target is overwritten.
                    File.Copy(source, target, true);
                    InvoiceJournalStore.UpdateOutputPath(file.InvoiceId, target);
                }
                return verified;
            }
            finally { try { Directory.Delete(temporaryDirectory, true); } catch { } }
        }

        private static BackupResult ReadAndVerify(string backupPath, string extractionRoot, bool extract)
        {
            // A blank or nonexistent path is reported as file not found before the archive is
            // opened.
            if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
                throw new FileNotFoundException("Die ausgewählte TabellenFaktura-Sicherung wurde nicht gefunden.", backupPath);

            BackupManifest manifest;
            int verifiedFiles = 0;
            using (FileStream source = File.OpenRead(backupPath))
            using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                // Fails early with an unknown-format error if the manifest is missing or does not
                // match the expected product and format.
                manifest = ReadManifest(archive);
                ZipArchiveEntry databaseEntry = archive.GetEntry(DatabaseEntryName);
                if (databaseEntry == null) throw new InvalidDataException("Die Sicherung enthält keine Rechnungsdatenbank.");
                if (extract)
                {
                    ExtractEntry(databaseEntry, extractionRoot);
                    foreach (BackupFileEntry file in manifest.Files)
                    {
                        ZipArchiveEntry entry = archive.GetEntry(file.ArchiveEntry);
                        // A manifest entry without its matching archive entry fails the whole
                        // check instead of being counted as missing.
                        if (entry == null) throw new InvalidDataException("Eine archivierte Rechnungsdatei fehlt: " + file.InvoiceNumber);
                        ExtractEntry(entry, extractionRoot);
                        string extractedPath = SafeCombine(extractionRoot, file.ArchiveEntry.Replace('/', Path.DirectorySeparatorChar));
                        string actualHash = InvoiceJournalStore.HashFile(extractedPath);
                        // Hex hashes are compared without regard to case, so upper and lower case
                        // digits of the same hash are treated as equal.
                        if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Die Prüfsumme der Rechnung „" + file.InvoiceNumber + "“ stimmt nicht.");
                        verifiedFiles++;
                    }
                    string extractedDatabase = SafeCombine(extractionRoot, DatabaseEntryName.Replace('/', Path.DirectorySeparatorChar));
                    string databaseCheck = InvoiceJournalStore.DatabaseIntegrityCheck(extractedDatabase);
                    // Anything other than the exact text "ok" from the integrity check is treated
                    // as corruption and its text is put into the message.
                    if (!string.Equals(databaseCheck, "ok", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Die enthaltene Datenbank ist beschädigt: " + databaseCheck);
                }
                else verifiedFiles = manifest.Files.Count;
            }
            // The invoice count comes from a separate extraction of the database, and the hash
            // covers the whole backup file.
            return new BackupResult() { InvoiceCount = CountInvoicesInBackup(backupPath), IncludedFileCount = verifiedFiles, MissingFileCount = 0, Sha256 = InvoiceJournalStore.HashFile(backupPath) };
        }

        /// <summary>Zählt die Rechnungen, ohne die produktive Datenbank zu berühren.</summary>
        private static int CountInvoicesInBackup(string backupPath)
        {
            string temporaryDatabase = Path.Combine(Path.GetTempPath(),
                "TabellenFaktura-Verify-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (FileStream source = File.OpenRead(backupPath))
                using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read, false, Encoding.UTF8))
                {
                    // ReadAndVerify has already thrown if this entry is missing, so it is not
                    // null-checked again here.
                    ZipArchiveEntry entry = archive.GetEntry(DatabaseEntryName);
                    using (FileStream target = new FileStream(temporaryDatabase, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        entry.Open().CopyTo(target);
                }
                // The database is checked again here before it is queried.
                string check = InvoiceJournalStore.DatabaseIntegrityCheck(temporaryDatabase);
                if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Datenbankprüfung fehlgeschlagen: " + check);
                using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + temporaryDatabase + ";Version=3;"))
                {
                    connection.Open();
                    // Counts every row in the invoices table of the backed-up database, not of the
                    // live one.
                    using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("SELECT COUNT(*) FROM invoices", connection))
                        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            finally { try { if (File.Exists(temporaryDatabase)) File.Delete(temporaryDatabase); } catch { } }
        }

        private static BackupManifest ReadManifest(string backupPath)
        {
            using (FileStream source = File.OpenRead(backupPath))
            using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read, false, Encoding.UTF8))
                return ReadManifest(archive);
        }

        private static BackupManifest ReadManifest(ZipArchive archive)
        {
            ZipArchiveEntry entry = archive.GetEntry(ManifestEntryName);
            if (entry == null) throw new InvalidDataException("Die Sicherung enthält kein Manifest.");
            string json;
            // Byte order mark detection is enabled, so a manifest with or without a UTF-8 BOM is
            // read the same way.
            using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8, true)) json = reader.ReadToEnd();
            BackupManifest manifest = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<BackupManifest>(json);
            // Product and format must match exactly; any other format value is rejected rather
            // than read partially.
            if (manifest == null || manifest.Product != "TabellenFaktura" || manifest.BackupFormat != "1.0")
                throw new InvalidDataException("Die Sicherungsdatei besitzt ein unbekanntes Format.");
            return manifest;
        }

        private static void AddFile(ZipArchive archive, string source, string entryName)
        {
            ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            using (FileStream input = File.OpenRead(source))
            using (Stream output = entry.Open()) input.CopyTo(output);
        }

        private static void ExtractEntry(ZipArchiveEntry entry, string root)
        {
            // Every extraction goes through SafeCombine, so an entry name that resolves outside
            // the root throws instead of writing there.
            string target = SafeCombine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (Stream input = entry.Open())
            using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
        }

        private static string SafeCombine(string root, string relative)
        {
            // Appending the separator keeps a sibling folder with the same prefix from passing the
            // check. Example: root C:\t\a becomes C:\t\a\, so C:\t\ab\x does not match.
            string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves parts like "..", so a name such as ..\x ends up outside the
            // root and fails the prefix test below.
            string full = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Sicherung enthält einen unzulässigen Dateipfad.");
            return full;
        }

        internal static string SafeSegment(string value)
        {
            string result = value ?? "";
            // Every character the platform forbids in file names becomes an underscore. Example:
            // RE:17/A becomes RE_17_A.
            foreach (char character in Path.GetInvalidFileNameChars()) result = result.Replace(character, '_');
            // Null, empty or whitespace-only input yields the fixed name "ohne-bezeichnung";
            // otherwise the result is trimmed.
            return string.IsNullOrWhiteSpace(result) ? "ohne-bezeichnung" : result.Trim();
        }
    }

    internal sealed class DuplicateInvoiceException : InvalidOperationException
    {
        /// <summary>
        /// The journal record that already holds the number; it may be null, in which case the
        /// message shows empty quotes.
        /// </summary>
        internal readonly InvoiceJournalRecord ExistingRecord;
        internal DuplicateInvoiceException(InvoiceJournalRecord existing)
            : base("Die Rechnungsnummer „" + (existing == null ? "" : existing.InvoiceNumber) + "“ ist in diesem Nummernkreis bereits endgültig vergeben.")
        {
            ExistingRecord = existing;
        }
    }
}
