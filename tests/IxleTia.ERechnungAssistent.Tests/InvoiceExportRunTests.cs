/*
 * Exercises the export from start to end. A workbook is written as text, opened through
 * ExcelStandIn.Application and read by ExcelInvoiceReader. InvoiceExportRun turns it into invoice
 * XML and a PDF, archives both and records the result in InvoiceJournalStore. OpenWorkbook and
 * UseArchive prepare each test inside a JournalTestFolder, so the journal and the archive setting
 * point at a fresh temporary folder. The tests check a successful ZUGFeRD run and its journal
 * entry, refusal of a repeated invoice number, refusal of an invoice without Leitweg-ID by both
 * the program's validator and the KoSIT validator, and detection of embedded XML whose totals were
 * altered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    /// <summary>
    /// Shares the "Database" collection with the journal tests, so xUnit runs them one after
    /// another; all of them change the process-wide data directory variable and the central
    /// settings.
    /// </summary>
    [Collection("Database")]
    public class InvoiceExportRunTests
    {
        /// <summary>
        /// Namespace of the CII ram: elements, used below to find BuyerReference and
        /// GrandTotalAmount in generated XML.
        /// </summary>
        private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        /// <summary>
        /// Header fields in column B (label in A), lines from row 30; the mapping is stored in the
        /// workbook as the program stores it. Values given in changes replace or (null) drop a field.
        /// </summary>
        private static ExcelInvoiceReader OpenWorkbook(string folder, IDictionary<string, string> changes = null)
        {
            // A value starting with "=" is written as a computed cell ("B… = value") and any other
            // as a text cell ("B…: value"), so dates and the grand total arrive as values, not
            // text; the VAT ID and IBAN keep their spaces, and the seller country is a name while
            // the buyer country is a code.
            var fields = new Dictionary<string, string>
            {
                { "SellerName", "Musterwerk Digital GmbH" }, { "SellerStreet", "Hafenstraße 1" }, { "SellerPostcode", "20457" },
                { "SellerCity", "Hamburg" }, { "SellerCountry", "Deutschland" }, { "SellerVatId", "DE 123 456 789" },
                { "SellerEmail", "rechnung@musterwerk.example" }, { "SellerPhone", "+49 40 123456" }, { "SellerContactName", "Erika Muster" },
                { "BuyerName", "Stadtverwaltung Kiel" }, { "BuyerStreet", "Fleethörn 9" }, { "BuyerPostcode", "24103" }, { "BuyerCity", "Kiel" },
                { "BuyerCountry", "DE" }, { "BuyerEmail", "rechnung@kiel.example" }, { "InvoiceNumber", "RE-2026-0042" },
                { "InvoiceDate", "=2026-08-12" }, { "DueDate", "=2026-09-11" }, { "BuyerReference", "04011000-12345-67" },
                { "PaymentIban", "DE89 3704 0044 0532 0130 00" }, { "WorkbookGrandTotal", "=481.79" }
            };
            // Without changes the 21 default fields are written as they are.
            foreach (KeyValuePair<string, string> change in changes ?? new Dictionary<string, string>())
            {
                // A null value removes the field, so neither a label row nor a mapping address is
                // written for it.
                if (change.Value == null) fields.Remove(change.Key); else fields[change.Key] = change.Value;
            }

            // Lines are read from rows 30 to 40 of sheet "Rechnung"; only rows 30 and 31 get
            // content below.
            var config = new MappingConfig { SheetName = "Rechnung", LineStartRow = 30, LineEndRow = 40, LineDescriptionColumn = "A",
                LineQuantityColumn = "B", LineUnitColumn = "C", LineUnitPriceColumn = "D", LineTaxRateColumn = "E" };
            var text = new StringBuilder("[sheet Rechnung]\n");
            int row = 1;
            // Each field takes the next row from 1 upward, label in A and value in B, and its
            // mapping entry is pointed at that B cell; 21 fields end at row 21, above the line
            // area.
            foreach (KeyValuePair<string, string> field in fields)
            {
                config.Get(field.Key).Address = "B" + row;
                text.Append("A" + row + ": " + field.Key + "\n");
                text.Append(field.Value.StartsWith("=") ? "B" + row + " = " + field.Value.Substring(1) + "\n" : "B" + row + ": " + field.Value + "\n");
                row++;
            }
            // The two lines give the tax rate as 0.19 and as 7, and the workbook's 481.79 is only
            // reached when both count as percent: 3 × 120 = 360.00 at 19 % gives 68.40, 2 × 24.95
            // = 49.90 at 7 % gives 3.49, and 409.90 + 71.89 = 481.79.
            text.Append("A30: Beratung\nB30 = 3\nC30: Stunde\nD30 = 120\nE30 = 0.19\n");
            text.Append("A31: Fachbuch\nB31 = 2\nC31: Stück\nD31 = 24.95\nE31 = 7\n");
            // Appends the mapping's XML in a [customxml] block closed by [end], after all cells.
            text.Append("[customxml]\n" + config.ToXml() + "\n[end]\n");

            string path = Path.Combine(folder, "Rechnung.tfwb");
            // Written as UTF-8 without a byte order mark; the content holds umlauts and ß.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            var excel = new ExcelStandIn.Application();
            excel.Workbooks.Open(path);
            return new ExcelInvoiceReader(excel);
        }

        /// <summary>
        /// Points the central archive.root preference at Archiv below the test folder without
        /// creating it, which lets a refused run be checked for never creating that folder.
        /// </summary>
        private static string UseArchive(JournalTestFolder folder)
        {
            string archive = Path.Combine(folder.Root, "Archiv");
            InvoiceManagementPreferences.Set("archive.root", archive, null, SettingsStorageScope.Central);
            return archive;
        }

        [Fact]
        public void ZugferdRunArchivesAnAcceptedPdfRecordsItAndRefusesTheNumberAgain()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                string archive = UseArchive(folder);
                ExcelInvoiceReader reader = OpenWorkbook(folder.Root);

                ExportResult result = InvoiceExportRun.Create(reader, reader.LoadOrDetectConfig(), InvoiceXmlProfile.ZugferdEn16931);

                // Both output files are named after the workbook's invoice number and placed
                // directly in the archive folder.
                Assert.Equal(Path.Combine(archive, "RE-2026-0042.pdf"), result.PdfPath);
                Assert.Equal(Path.Combine(archive, "RE-2026-0042.xml"), result.XmlPath);
                // The ZUGFeRD validation of the archived PDF must succeed, and the run's own log
                // must report the embedded factur-x.xml and matching sums.
                Assert.True(ZugferdService.IsValidationSuccessful(new ZugferdService().Validate(result.PdfPath)));
                Assert.Contains("Embedded invoice factur-x.xml found", result.ValidationLog);
                Assert.Contains("all sums add up", result.ValidationLog);
                // Reading the written XML back yields the workbook's invoice number.
                Assert.Equal("RE-2026-0042", EmailInvoiceContext.FromInvoiceXml(File.ReadAllText(result.XmlPath), result.PdfPath).InvoiceNumber);

                InvoiceJournalRecord record = InvoiceJournalStore.ListInvoices().Single();
                Assert.Equal(InvoiceJournalStore.StatusFinal, record.Status);
                Assert.Equal("ZUGFeRD", record.Format);
                // The seller key is the VAT ID without its spaces: "DE 123 456 789" becomes
                // "DE123456789".
                Assert.Equal("DE123456789", record.SellerKey);
                Assert.Equal(481.79m, record.Total);
                Assert.Equal(result.PdfPath, record.OutputPath);
                // The journal holds SHA-256 hashes of the PDF and of the separate XML file, equal
                // to the files as written.
                Assert.Equal(InvoiceJournalStore.HashFile(result.PdfPath), record.FileSha256);
                Assert.Equal(InvoiceJournalStore.HashFile(result.XmlPath), record.StructuredDataSha256);
                Assert.Equal(Path.Combine(folder.Root, "Rechnung.tfwb"), record.SourceWorkbookPath);

                // Refused before anything is written: the archived PDF stays the recorded one.
                Assert.Throws<DuplicateInvoiceException>(() => InvoiceExportRun.Create(reader, reader.LoadOrDetectConfig(), InvoiceXmlProfile.XRechnung));
                // The second attempt used XRechnung, so the refusal rests on the number alone; one
                // entry remains and both files keep their hashes.
                Assert.Single(InvoiceJournalStore.ListInvoices());
                Assert.Equal(record.FileSha256, InvoiceJournalStore.HashFile(result.PdfPath));
                Assert.Equal(record.StructuredDataSha256, InvoiceJournalStore.HashFile(result.XmlPath));
            }
        }

        [Fact]
        public void KositRejectsAnXRechnungWithoutLeitwegId()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                // A complete XRechnung without the Leitweg-ID: the KoSIT validator rejects it with its message.
                XDocument broken = XDocument.Parse(CiiInvoiceWriter.CreateXml(SampleInvoices.Complete(), InvoiceXmlProfile.XRechnung));
                // Removes every ram:BuyerReference element, the element that carries the
                // Leitweg-ID.
                broken.Descendants(Ram + "BuyerReference").Remove();
                string brokenPath = Path.Combine(folder.Root, "ohne-leitweg-id.xml");
                broken.Save(brokenPath);
                XRechnungValidationResult rejected = new XRechnungService().Validate(brokenPath);
                Assert.False(rejected.IsValid);
                // The KoSIT summary cites the rule in square brackets, while the program's own
                // message in the next test uses parentheses.
                Assert.Contains("[BR-DE-15]", rejected.Summary);
            }
        }

        [Fact]
        public void RunRefusesAnInvalidInvoiceWithTheExplanationAndWritesNothing()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                string archive = UseArchive(folder);
                // Without BuyerReference the workbook has no Leitweg-ID row and no mapping address
                // for it.
                ExcelInvoiceReader reader = OpenWorkbook(folder.Root, new Dictionary<string, string> { { "BuyerReference", null } });

                var refused = Assert.Throws<InvalidOperationException>(() =>
                    InvoiceExportRun.Create(reader, reader.LoadOrDetectConfig(), InvoiceXmlProfile.XRechnung));

                Assert.Contains("Leitweg-ID", refused.Message);
                Assert.Contains("(BR-DE-15)", refused.Message);
                // Validation happens before any output: the archive folder does not exist and the
                // journal holds no entry, not even a reservation.
                Assert.False(Directory.Exists(archive));
                Assert.Empty(InvoiceJournalStore.ListInvoices());
            }
        }

        [Fact]
        public void PdfWhoseEmbeddedXmlDoesNotAddUpIsReportedInvalid()
        {
            using (JournalTestFolder folder = new JournalTestFolder())
            {
                ExcelInvoiceReader reader = OpenWorkbook(folder.Root);
                XDocument xml = XDocument.Parse(CiiInvoiceWriter.CreateXml(reader.ReadInvoice(reader.LoadOrDetectConfig()), InvoiceXmlProfile.ZugferdEn16931));
                // Only the grand total changes after the XML is generated, so lines, tax and net
                // no longer add up to it; Single also requires exactly one such element.
                xml.Descendants(Ram + "GrandTotalAmount").Single().Value = "999.99";
                string xmlPath = Path.Combine(folder.Root, "factur-x.xml");
                string sheetPdf = Path.Combine(folder.Root, "tabelle.pdf");
                string pdf = Path.Combine(folder.Root, "rechnung.pdf");
                xml.Save(xmlPath);
                reader.ExportActiveSheetToPdf(sheetPdf);
                var service = new ZugferdService();
                // Combining the sheet PDF with the altered XML still succeeds with exit code 0, so
                // combining does not check the sums.
                Assert.Equal(0, service.Combine(sheetPdf, xmlPath, pdf).ExitCode);

                ProcessResult check = service.Validate(pdf);

                // The later validation does check them and names GrandTotalAmount in its combined
                // output.
                Assert.False(ZugferdService.IsValidationSuccessful(check));
                Assert.Contains("GrandTotalAmount", check.Combined);
            }
        }
    }
}
