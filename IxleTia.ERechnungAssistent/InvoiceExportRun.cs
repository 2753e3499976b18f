using System;
using System.IO;
using System.Text;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// The creation run behind the assistant: reads and checks the active invoice, writes the CII
    /// XML, for ZUGFeRD turns the sheet into a validated PDF/A-3 with the XML inside, for
    /// XRechnung has the XML checked by the KoSIT validator, places the files in the archive
    /// folder and records the invoice as final in the journal. Nothing is archived or recorded
    /// unless every check passed.
    /// </summary>
    internal static class InvoiceExportRun
    {
        internal const string RulesVersion = "EN16931 / XRechnung 3.0.2";

        /// <summary>
        /// Throws InvalidOperationException with the German explanations when the invoice or its
        /// files do not pass, and DuplicateInvoiceException when the number is already final.
        /// </summary>
        internal static ExportResult Create(ExcelInvoiceReader reader, MappingConfig config, InvoiceXmlProfile profile)
        {
            InvoiceData invoice = reader.ReadInvoice(config);
            InvoiceValidationResult validation = InvoiceValidator.Validate(invoice, profile);
            if (!validation.IsValid)
                throw new InvalidOperationException("Die Rechnung kann noch nicht erstellt werden:\r\n\r\n• " + string.Join("\r\n• ", validation.Errors));

            // The same match RecordFinishedInvoice uses, checked before any file is written.
            string invoiceNumber = invoice.InvoiceNumber.Trim();
            InvoiceJournalRecord existing = InvoiceJournalStore.FindFinal(InvoiceJournalStore.SellerKey(invoice), invoiceNumber);
            if (existing != null) throw new DuplicateInvoiceException(existing);

            dynamic workbook = reader.ActiveWorkbook;
            string archiveRoot = InvoiceManagementPreferences.Get("archive.root", InvoiceJournalStore.DefaultArchiveDirectory, workbook);
            if (string.IsNullOrWhiteSpace(archiveRoot)) archiveRoot = InvoiceJournalStore.DefaultArchiveDirectory;
            string archiveBase = Path.Combine(Path.GetFullPath(archiveRoot), InvoiceBackupService.SafeSegment(invoiceNumber));

            bool zugferd = profile == InvoiceXmlProfile.ZugferdEn16931;
            string xml = CiiInvoiceWriter.CreateXml(invoice, profile);
            string workDirectory = Path.Combine(Path.GetTempPath(), "TabellenFaktura-Erstellung-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            try
            {
                string workXml = Path.Combine(workDirectory, zugferd ? "factur-x.xml" : "xrechnung.xml");
                File.WriteAllText(workXml, xml, new UTF8Encoding(false));
                string workPdf = Path.Combine(workDirectory, "rechnung.pdf");
                string log;
                if (zugferd)
                {
                    string sheetPdf = Path.Combine(workDirectory, "tabelle.pdf");
                    reader.ExportActiveSheetToPdf(sheetPdf);
                    ZugferdService service = new ZugferdService();
                    ProcessResult combined = service.Combine(sheetPdf, workXml, workPdf);
                    if (combined.TimedOut || combined.ExitCode != 0 || !File.Exists(workPdf))
                        throw new InvalidOperationException("Die PDF/A-3-Datei mit eingebetteter Rechnung konnte nicht erzeugt werden.\r\n\r\n" + combined.Combined);
                    ProcessResult check = service.Validate(workPdf);
                    log = check.Combined;
                    if (!ZugferdService.IsValidationSuccessful(check))
                        throw new InvalidOperationException("Die ZUGFeRD-Prüfung hat die erzeugte Rechnung abgelehnt.\r\n\r\n" + log);
                }
                else
                {
                    XRechnungValidationResult check = new XRechnungService().Validate(workXml);
                    log = (check.Summary + "\r\n\r\n" + (check.Process == null ? "" : check.Process.Combined)).Trim();
                    if (!check.IsValid) throw new InvalidOperationException(check.Summary);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(archiveBase));
                ExportResult result = new ExportResult();
                result.XmlPath = archiveBase + ".xml";
                File.Copy(workXml, result.XmlPath, true);
                if (zugferd)
                {
                    result.PdfPath = archiveBase + ".pdf";
                    File.Copy(workPdf, result.PdfPath, true);
                }
                result.ValidationLog = log;

                InvoiceJournalStore.RecordFinishedInvoice(invoice, zugferd ? "ZUGFeRD" : "XRechnung", zugferd ? result.PdfPath : result.XmlPath,
                    xml, "valid", reader.ActiveWorkbookFullName, typeof(InvoiceExportRun).Assembly.GetName().Version.ToString(), RulesVersion);
                return result;
            }
            finally
            {
                try { Directory.Delete(workDirectory, true); } catch { }
            }
        }
    }
}
