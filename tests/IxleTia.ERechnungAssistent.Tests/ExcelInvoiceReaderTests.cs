/*
 * Runs ExcelInvoiceReader against ExcelStandIn workbooks written as plain text. The tests check
 * that mappings read whole invoices, that templates and labels are detected, and that unit lists,
 * stored mappings and customer transfer change the workbook as expected. StandInWorkbook owns one
 * Application and one reader per test and writes each text to its own temp file before opening it.
 * Cell and the reader both work on Excel.ActiveWorkbook, and the save-and-load test relies on that
 * being the workbook opened last. The second class joins the "Database" collection, so xUnit runs
 * it one test at a time with the other tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using ExcelStandIn;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    /// <summary>Opens stand-in workbooks from text and keeps the temp files until disposed.</summary>
    internal sealed class StandInWorkbook : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh folder, so repeated or parallel tests never share workbook
        /// files, and Dispose removes the folder with everything in it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tf-excel-" + Guid.NewGuid().ToString("N"));
        internal readonly Application Excel = new Application();
        internal readonly ExcelInvoiceReader Reader;

        internal StandInWorkbook(string content)
        {
            Directory.CreateDirectory(folder);
            // The reader is built from the application rather than from a workbook, so it follows
            // whichever workbook is active.
            Reader = new ExcelInvoiceReader(Excel);
            Open(content);
        }

        internal Workbook Open(string content)
        {
            // Naming each file by the current workbook count gives every opened text its own file,
            // as long as the count grows with each open.
            string path = Path.Combine(folder, "Mappe" + Excel.Workbooks.Count + ".xlsx");
            File.WriteAllText(path, content);
            return Excel.Workbooks.Open(path);
        }

        internal Range Cell(string sheet, string address)
        {
            // Looks the sheet up only in the active workbook, so after Open switches workbooks it
            // reads the new one.
            return Excel.ActiveWorkbook.Worksheets[sheet].Range[address];
        }

        public void Dispose()
        {
            // Only an IOException during cleanup is swallowed, so a file that is still held open
            // cannot mask the test result.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    public class ExcelInvoiceReaderTests
    {
        private static string HandWritten
        {
            // Reads Data/Rechnung.txt from beside the test binaries, fresh on each access.
            get { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Rechnung.txt")); }
        }

        [Fact]
        public void HandWrittenWorkbookReadsBackWithLinesTaxGroupsAndTotals()
        {
            using (var book = new StandInWorkbook(HandWritten))
            {
                // The line area spans rows 11 to 15 with columns A to E, but only three items come
                // back, so the other rows in that span yield no line.
                var config = new MappingConfig { SheetName = "Rechnung", LineStartRow = 11, LineEndRow = 15, LineDescriptionColumn = "A", LineQuantityColumn = "B", LineUnitColumn = "C", LineUnitPriceColumn = "D", LineTaxRateColumn = "E" };
                config.Get("SellerName").Address = "'Stammdaten'!B1";
                config.Get("SellerStreet").Address = "'Stammdaten'!B2";
                // Sheet names are given both quoted and unquoted, and both forms must resolve to
                // the Stammdaten sheet.
                config.Get("SellerPostcode").Address = "Stammdaten!B3";
                config.Get("SellerCity").Address = "'Stammdaten'!B4";
                config.Get("SellerVatId").Address = "'Stammdaten'!B5";
                // The constant country name must come back as the code DE, while BuyerCountry read
                // from A8 must come back as AT.
                config.Get("SellerCountry").Constant = "Deutschland";
                // The invoice number is mapped to a two-cell range and must still yield a single
                // value.
                config.Get("InvoiceNumber").Address = "B1:C1";
                config.Get("InvoiceDate").Address = "B2";
                config.Get("DeliveryDate").Constant = "28.02.2025";
                config.Get("BuyerName").Address = "A4";
                config.Get("BuyerStreet").Address = "A5";
                config.Get("BuyerPostcode").Address = "A6";
                config.Get("BuyerCity").Address = "A7";
                config.Get("BuyerCountry").Address = "A8";
                config.Get("WorkbookGrandTotal").Address = "B16";

                InvoiceData invoice = book.Reader.ReadInvoice(config);

                Assert.Equal("RE-2025-0042", invoice.InvoiceNumber);
                Assert.Equal(new DateTime(2025, 3, 1), invoice.InvoiceDate);
                Assert.Equal(new DateTime(2025, 2, 28), invoice.DeliveryDate);
                Assert.Equal(new[] { "Muster Software GmbH", "01067", "Dresden", "DE", "DE123456789", "Muster Software GmbH" },
                    new[] { invoice.Seller.Name, invoice.Seller.Postcode, invoice.Seller.City, invoice.Seller.CountryCode, invoice.Seller.VatId, invoice.Seller.ContactName });
                Assert.Equal(new[] { "Kunde AG", "Kundenweg 7", "1010", "Wien", "AT" },
                    new[] { invoice.Buyer.Name, invoice.Buyer.Street, invoice.Buyer.Postcode, invoice.Buyer.City, invoice.Buyer.CountryCode });
                Assert.Equal(new[] { "1 Beratung HUR", "2 Handbuch C62", "3 Anfahrt LS" }, invoice.Lines.Select(line => line.Id + " " + line.Description + " " + line.UnitCode));
                Assert.Equal(new[] { 2.5m, 3m, 1m }, invoice.Lines.Select(line => line.Quantity));
                Assert.Equal(new[] { 1234.50m, 19.9m, 45m }, invoice.Lines.Select(line => line.UnitPrice));
                Assert.Equal(new[] { 19m, 7m, 19m }, invoice.Lines.Select(line => line.TaxRate));
                // Each net amount is quantity times unit price: 2.5 × 1234.50 = 3086.25 and 3 ×
                // 19.9 = 59.70.
                Assert.Equal(new[] { 3086.25m, 59.70m, 45m }, invoice.Lines.Select(line => line.NetAmount));
                var groups = invoice.GetTaxGroups();
                // Lines are grouped by rate. The 19 % group holds 3086.25 + 45 = 3131.25 with tax
                // 594.9375, rounded to 594.94. The 7 % group holds 59.70 with tax 4.179, rounded
                // to 4.18.
                Assert.Equal(new[] { 19m, 3131.25m, 594.94m, 7m, 59.70m, 4.18m }, groups.SelectMany(group => new[] { group.Rate, group.Basis, group.Tax }));
                // Totals follow from the groups: 3131.25 + 59.70 = 3190.95 net, 594.94 + 4.18 =
                // 599.12 tax, 3790.07 gross, and the payable amount is expected to equal the gross
                // here.
                Assert.Equal(new[] { 3190.95m, 599.12m, 3790.07m, 3790.07m }, new[] { invoice.LineTotal, invoice.TaxTotal, invoice.GrandTotal, invoice.DuePayable });
                // The total read from B16 must match the computed gross to the cent.
                Assert.Equal(invoice.GrandTotal, invoice.WorkbookGrandTotal);
            }
        }

        [Fact]
        public void MissingSheetIsNamedInTheError()
        {
            using (var book = new StandInWorkbook(HandWritten))
            {
                // Starts from the built-in template mapping but names a sheet the text does not
                // contain, and the error message must name that sheet.
                MappingConfig config = MappingConfig.CreateIxleTiaTemplate();
                config.SheetName = "Rechnungen";
                config.Get("InvoiceNumber").Address = "B1";
                Assert.Equal("Das Tabellenblatt 'Rechnungen' wurde nicht gefunden.", Assert.Throws<InvalidOperationException>(() => book.Reader.ReadInvoice(config)).Message);
            }
        }

        [Fact]
        public void TemplateIsRecognisedAndItsMappingReadsTheInvoice()
        {
            // Items sit in rows 27 and 48, so the detected line area must reach from at least row
            // 27 to row 48.
            const string template = "[sheet Vorlage]\nL21: Rechnungsnummer:\nL22: RE-7\nU21: Rechnungsdatum:\nU22 = 2025-04-01\n"
                + "H26: Bezeichnung\nY26: Menge\nAC26: Einheit\nAI26: Einzelpreis\nH27: Wartung\nY27 = 4\nAC27: Stunde\nAI27 = 80\nH48: Prüfung\nY48 = 1\nAI48 = 10\n";
            using (var book = new StandInWorkbook(template))
            {
                MappingConfig config = book.Reader.DetectConfig(book.Excel.ActiveWorkbook);
                InvoiceData invoice = book.Reader.ReadInvoice(config);

                Assert.Equal(new[] { "L22", "U22" }, new[] { config.Get("InvoiceNumber").Address, config.Get("InvoiceDate").Address });
                Assert.Equal("RE-7", invoice.InvoiceNumber);
                Assert.Equal(new DateTime(2025, 4, 1), invoice.InvoiceDate);
                // Stunde must map to HUR, and the second item, which has no unit, must get C62;
                // both lines take the 19 % rate because the sheet sets none.
                Assert.Equal(new[] { "Wartung 4 HUR 80 19", "Prüfung 1 C62 10 19" },
                    invoice.Lines.Select(line => string.Join(" ", line.Description, line.Quantity, line.UnitCode, line.UnitPrice, line.TaxRate)));
                // 4 × 80 + 1 × 10 = 330 net, plus 19 % tax of 62.70, gives 392.70.
                Assert.Equal(392.70m, invoice.GrandTotal);
            }
        }

        [Fact]
        public void LabelsOnACustomSheetMapTheCellBesideThem()
        {
            // The due-date label has nothing beside it and must still map to C4. The IBAN label is
            // merged over B6:D6, so the cell beside it is E6, not C6.
            const string sheet = "[sheet Angebot]\nB3: Rechnungs-Nr.:\nC3: R-1\nB4: Fällig am:\nmerge B6:D6\nB6: IBAN:\nE6: DE02 1203 0000 0000 2020 51\n";
            using (var book = new StandInWorkbook(sheet))
            {
                MappingConfig config = book.Reader.DetectConfig(book.Excel.ActiveWorkbook);

                Assert.Equal("Angebot", config.SheetName);
                Assert.Equal(new[] { "C3", "C4", "E6" }, new[] { "InvoiceNumber", "DueDate", "PaymentIban" }.Select(key => config.Get(key).Address));
                // The sheet has no date label, so InvoiceDate must stay unmapped rather than be
                // guessed.
                Assert.False(config.Get("InvoiceDate").HasValue);
                // Reading the invoice must strip the spaces from the IBAN found in E6.
                Assert.Equal("DE02120300000000202051", book.Reader.ReadInvoice(WithOneLine(config)).PaymentIban);
            }
        }

        private static MappingConfig WithOneLine(MappingConfig config)
        {
            // Gives the mapping a one-row, one-column line area so ReadInvoice has lines to read
            // on a sheet that holds no items.
            config.LineStartRow = config.LineEndRow = 1;
            config.LineDescriptionColumn = config.LineQuantityColumn = config.LineUnitColumn = config.LineUnitPriceColumn = "A";
            return config;
        }

        [Fact]
        public void UnitSelectionListGetsHelperSheetNamedRangeAndListValidation()
        {
            using (var book = new StandInWorkbook("[sheet Rechnung]\nmerge AC28:AD28\n"))
            {
                // The list cannot be applied without a selected range.
                Assert.Throws<InvalidOperationException>(() => book.Reader.ApplyUnitSelectionList(null, new[] { "Stück" }));
                // The input-box handler answers with a fixed absolute reference, and SelectRange
                // must parse the sheet and row span out of it without the quotes and dollar signs.
                book.Excel.InputBoxHandler = (prompt, title) => "'Rechnung'!$AC$27:$AC$29";
                ExcelRangeSelection selection = book.Reader.SelectRange("Einheitenspalte");
                Assert.Equal(new object[] { "Rechnung", 27, 29 }, new object[] { selection.SheetName, selection.FirstRow, selection.LastRow });

                book.Reader.ApplyUnitSelectionList(selection, new[] { "Stück", "Stunde", "Pauschale" });
                // The second call must replace the list rather than extend it, so the helper sheet
                // ends after Tag and Pauschale from the first call is gone.
                book.Reader.ApplyUnitSelectionList(selection, new[] { "Stunde", "Tag" });

                Workbook workbook = book.Excel.ActiveWorkbook;
                // Visible value 2 is Excel's very-hidden state, which users cannot undo from the
                // sheet tabs.
                Assert.Equal(2, workbook.Worksheets["_AZ_ERechnung_Listen"].Visible);
                Assert.Equal(new object[] { "Stunde", "HUR", "Tag", "DAY", null }, new[] { "A2", "B2", "A3", "B3", "A4" }.Select(cell => book.Cell("_AZ_ERechnung_Listen", cell).Value2));
                // The named range must cover only the two current entries, starting at row 2.
                Assert.Equal("='_AZ_ERechnung_Listen'!$A$2:$A$3", workbook.Names.Item("_AZ_ERechnung_Einheiten").RefersTo);
                // AD28 lies inside the merged AC28:AD28, so the validation must reach the merged
                // area and not only column AC.
                foreach (string cell in new[] { "AC27", "AD28", "AC29" })
                {
                    Validation validation = book.Cell("Rechnung", cell).Validation;
                    // Type 3 is list validation and alert style 1 is a stop alert, so Excel
                    // refuses entries that are not in the named list.
                    Assert.Equal(new object[] { 3, 1, "=_AZ_ERechnung_Einheiten", "Ungültige Einheit" }, new object[] { validation.Type, validation.AlertStyle, validation.Formula1, validation.ErrorTitle });
                }
            }
        }
    }

    [Collection("Database")]
    public class ExcelInvoiceReaderMappingTests
    {
        /// <summary>
        /// D5 is the active cell, where a customer block is expected when no buyer cells are
        /// mapped. The label in A2 has an empty cell beside it for the due date.
        /// </summary>
        private const string DueDateSheet = "[sheet Rechnung]\nactive D5\nA1: Rechnungsdatum:\nB1 = 2025-01-28\nA2: Fällig am:\n";

        private static CustomerRecord Customer(int paymentTermsDays)
        {
            return new CustomerRecord { CustomerNumber = "K-00007", Name = "Kunde AG", Street = "Kundenweg 7", Postcode = "10115", City = "Berlin", PaymentTermsDays = paymentTermsDays };
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MappingIsSavedAndLoadedInTheChosenScope(bool inWorkbook)
        {
            SettingsStorageScope scope = inWorkbook ? SettingsStorageScope.Workbook : SettingsStorageScope.Central;
            using (new JournalTestFolder())
            using (var book = new StandInWorkbook("[sheet Rechnung]\nA1: Rechnungsnummer\nB1: R-1\n"))
            {
                // The scope is chosen before loading so that the save below goes to that scope.
                ScopedSettingsStore.SetSelectedScope("mapping", scope);
                MappingConfig config = book.Reader.LoadOrDetectConfig();
                // A sheet name containing doubled quotes must round-trip exactly as written.
                config.Get("BuyerName").Address = "'Kunde ''A'''!B2";
                config.Get("Note").Constant = "Vielen Dank";
                config.LineStartRow = 11;
                config.LineUnitColumn = "AC";
                config.DefaultTaxRate = 7m;
                book.Reader.SaveConfig(config);

                // Only a workbook-scoped save adds a custom XML part to the workbook.
                Assert.Equal(inWorkbook, book.Excel.ActiveWorkbook.CustomXMLParts.Count == 1);
                MappingConfig loaded = book.Reader.LoadOrDetectConfig();
                Assert.Equal(new object[] { "Rechnung", "B1", "'Kunde ''A'''!B2", "Vielen Dank", 11, "AC", 7m },
                    new object[] { loaded.SheetName, loaded.Get("InvoiceNumber").Address, loaded.Get("BuyerName").Address, loaded.Get("Note").Constant, loaded.LineStartRow, loaded.LineUnitColumn, loaded.DefaultTaxRate });

                // A newly opened, unrelated workbook must see the saved Note only when the mapping
                // was stored centrally.
                book.Open("[sheet Tabelle1]\n");
                Assert.Equal(!inWorkbook, book.Reader.LoadOrDetectConfig().Get("Note").HasValue);
            }
        }

        [Fact]
        public void CustomerWithoutBuyerMappingsGetsABlockAtTheActiveCellAndADueDate()
        {
            using (new JournalTestFolder())
            using (var book = new StandInWorkbook(DueDateSheet))
            {
                // The invoice date is 2025-01-28 and the customer has 14 days' terms, so the due
                // date must be 2025-02-11.
                CustomerExcelTransferResult result = book.Reader.WriteCustomerToActiveWorkbook(Customer(14));

                Assert.True(result.CustomerBlockCreated && result.DueDateWritten);
                Assert.Empty(result.MissingFields);
                Assert.Equal(9, result.WrittenFieldCount);
                // The block starts at D5, with labels in column D and values in column E, and the
                // payment terms land in row 14 as the number 14.
                Assert.Equal(new object[] { "Kundennummer", "K-00007", "Kunde", "Kunde AG", "Zahlungsziel (Tage)", 14d },
                    new[] { "D5", "E5", "D6", "E6", "D14", "E14" }.Select(cell => book.Cell("Rechnung", cell).Value2));
                Assert.True(book.Cell("Rechnung", "D5").Font.Bold);
                // Excel stores dates as OLE automation numbers, so the due date in B2 is compared
                // as one.
                Assert.Equal(new DateTime(2025, 2, 11).ToOADate(), book.Cell("Rechnung", "B2").Value2);

                CustomerRecord read = book.Reader.ReadCustomerFromActiveWorkbook();
                // The country must come back as DE even though the record set none, and the
                // payment terms must be read back from the block.
                Assert.Equal(new object[] { "Kunde AG", "Kundenweg 7", "10115", "Berlin", "DE", 14 },
                    new object[] { read.Name, read.Street, read.Postcode, read.City, read.CountryCode, read.PaymentTermsDays });
            }
        }

        [Fact]
        public void CustomerGoesIntoMappedCellsAndMissingFieldsAreNamed()
        {
            using (new JournalTestFolder())
            using (var book = new StandInWorkbook("[sheet Rechnung]\nactive H1\n"))
            {
                var config = new MappingConfig { SheetName = "Rechnung" };
                config.Get("BuyerName").Address = "B4";
                config.Get("BuyerPostcode").Address = "B5";
                // BuyerCity points at the same cell as BuyerPostcode, only in lower case. Both
                // values must end up in B5 as "postcode city" and count as two written fields.
                config.Get("BuyerCity").Address = "b5";
                book.Reader.SaveConfig(config);
                // B4 is still empty at this point, so reading a customer fails before anything has
                // been written.
                Assert.Equal("In der aktuellen Excel-Datei wurde kein zugeordneter Kundenname gefunden.",
                    Assert.Throws<InvalidOperationException>(() => book.Reader.ReadCustomerFromActiveWorkbook()).Message);

                CustomerExcelTransferResult result = book.Reader.WriteCustomerToActiveWorkbook(Customer(10));

                // Because buyer cells are mapped, no block is created, and because there is no
                // due-date label, no due date is written, so the active cell H1 stays empty.
                Assert.False(result.CustomerBlockCreated || result.DueDateWritten);
                Assert.Equal(2, result.WrittenFieldCount);
                // Fields without a mapped cell are reported by their German captions, in this
                // order.
                Assert.Equal(new[] { "Straße/Hausnummer", "Land", "Fälligkeitsdatum" }, result.MissingFields);
                Assert.Equal(new object[] { "Kunde AG", "10115 Berlin", null }, new[] { "B4", "B5", "H1" }.Select(cell => book.Cell("Rechnung", cell).Value2));
            }
        }
    }
}
