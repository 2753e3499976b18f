/*
 * Drives the add-in's Windows Forms windows end to end. Each test opens a real form with Open,
 * pumps the message loop, finds controls by Name through a recursive walk of the control tree, and
 * checks grids, labels and the records the stores hold afterwards. Modal message boxes are
 * answered by a 50 ms timer in AnswerMessageBoxes: its ticks are handled by the modal loop that
 * blocks the action, so the action returns once every box is confirmed. Each test gets a fresh
 * JournalTestFolder through the class's constructor and Dispose. The "Database" collection keeps
 * these tests from running in parallel with other classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test and disposes it afterwards, so each test
        /// starts with its own folder; the customer tests expect to see only the customers they
        /// save themselves.
        /// </summary>
        private readonly JournalTestFolder folder = new JournalTestFolder();

        public void Dispose()
        {
            folder.Dispose();
        }

        [Fact]
        public void WindowSizeIsStoredRestoredAndForgottenByResetAll()
        {
            Size preferred;
            using (var form = Open(new CustomerManagementForm(null)))
            {
                // The preferred size is read on the first opening, before any size has been
                // stored.
                preferred = form.Size;
                // Shrinking by 10×60 turns, for example, a preferred 800×600 into 790×540; closing
                // the form is what stores that size.
                form.Size = new Size(preferred.Width - 10, preferred.Height - 60);
                form.Close();
            }
            using (var form = Open(new CustomerManagementForm(null)))
            {
                // The second opening should restore the stored 790×540, not the preferred size.
                AssertSize(new Size(preferred.Width - 10, preferred.Height - 60), form);
                form.Close();
            }
            // ResetAll removes the stored size, so the third opening falls back to the size read
            // on the first.
            WindowSizeStore.ResetAll();
            using (var form = Open(new CustomerManagementForm(null))) AssertSize(preferred, form);
        }

        [Fact]
        public void JournalListsReservedAndFinalInvoices()
        {
            // This local folder shadows the field of the same name for the rest of the test.
            using (var folder = new JournalTestFolder())
            {
                InvoiceData invoice = JournalTestFolder.Invoice(new DateTime(2025, 3, 1));
                // Finish records the invoice as final; the grid lookup below finds it as
                // RE-2025-0001.
                InvoiceJournalRecord final = folder.Finish(invoice);
                // Reserves a number without a file; the row is then looked up under the last
                // argument, RE-2025-0002.
                InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, "RE-2025-0002");

                using (var journal = Open(new InvoiceJournalForm()))
                {
                    var grid = Find<DataGridView>(journal, "JournalGrid");
                    Assert.Equal(2, grid.Rows.Count);
                    DataGridViewRow finalRow = Row(grid, "RE-2025-0001");
                    DataGridViewRow reservedRow = Row(grid, "RE-2025-0002");
                    // Cells after the number column in grid order are date, customer, total,
                    // format, status and file. The total goes through the current culture with two
                    // decimals, so the expectation holds in any locale.
                    Assert.Equal(new object[] { "01.03.2025", "Kunde AG", final.Total.ToString("N2", CultureInfo.CurrentCulture) + " EUR", "ZUGFeRD", "Endgültig", "RE-2025-0001.pdf" },
                        finalRow.Cells.Cast<DataGridViewCell>().Skip(1).Select(cell => cell.Value).ToArray());
                    // A reserved entry has an empty file cell, and its status reads Reserviert
                    // instead of Endgültig.
                    Assert.Equal(new object[] { "Reserviert", "" }, new[] { reservedRow.Cells["Status"].Value, reservedRow.Cells["File"].Value });
                    Assert.Contains("2 Einträge", Find<Label>(journal, "JournalSummary").Text);

                    // Only an entry with a file can be opened. A click makes the row current.
                    grid.CurrentCell = reservedRow.Cells[0];
                    // The reserved row has no file, so the open button is disabled.
                    Assert.False(Find<Button>(journal, "JournalOpenFile").Enabled);
                    grid.CurrentCell = finalRow.Cells[0];
                    Assert.True(Find<Button>(journal, "JournalOpenFile").Enabled);

                    InvoiceJournalStore.ReserveNextNumber(invoice, "RE-{JJJJ}-", 4, 1, "RE-2025-0003");
                    // Reload re-reads the journal: a third row appears, and the row that was
                    // current before, RE-2025-0001, stays selected.
                    journal.Reload();
                    Assert.Equal(3, grid.Rows.Count);
                    Assert.Equal(new object[] { "RE-2025-0001" }, grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Cells["Number"].Value));
                }
            }
        }

        [Fact]
        public void PickerOffersActiveCustomersMatchingTheSearchAndInsertsTheChosenOne()
        {
            CustomerStore.Save(Customer("Müller GmbH", "01067", "Dresden"));
            CustomerStore.Save(Customer("Schulz KG", "80331", "München"));
            // Meyer is saved and then archived, so it exists in the store but is not active.
            CustomerStore.SetArchived(CustomerStore.Save(Customer("Meyer OHG", "10115", "Berlin")).Id, true);
            string path = Path.Combine(folder.Root, "Leer.xlsx");
            // Workbook text with a single sheet, Rechnung, whose active cell is D5; it has no
            // custom XML, so no customer fields are mapped.
            File.WriteAllText(path, "[sheet Rechnung]\nactive D5\n");
            var excel = new ExcelStandIn.Application();
            excel.Workbooks.Open(path);

            using (var picker = Open(new CustomerPickerForm(excel)))
            {
                var grid = Find<DataGridView>(picker, "PickerGrid");
                var search = Find<TextBox>(picker, "PickerSearch");
                // The archived Meyer OHG is left out of the initial list.
                Assert.Equal(new[] { "Müller GmbH", "Schulz KG" }, Names(grid));
                search.Text = "Meyer";
                // A search that matches only an archived customer empties the grid, disables
                // Insert and explains why in the hint.
                Assert.Empty(Names(grid));
                Assert.False(Find<Button>(picker, "PickerInsert").Enabled);
                Assert.Contains("Kein aktiver Kunde", Find<Label>(picker, "PickerHint").Text);
                // Lowercase "münchen" finds the customer whose city is München, so the search also
                // covers the city, whatever the case.
                search.Text = "münchen";
                Assert.Equal(new[] { "Schulz KG" }, Names(grid));

                // Without mapped customer fields the block is written at the active cell.
                Assert.Equal(new[] { "In Excel einfügen", "Kundendaten übernommen" }, AnswerMessageBoxes(() => Find<Button>(picker, "PickerInsert").PerformClick()));
                // Confirming both message boxes ends with the picker disposed.
                Assert.True(picker.IsDisposed);
                dynamic sheet = excel.ActiveWorkbook.ActiveSheet;
                // With D5 active, the name is read back from E6, one row down and one column to
                // the right.
                Assert.Equal("Schulz KG", (string)sheet.Range["E6"].Text);
            }
        }

        [Fact]
        public void InvoiceManagementSettingsAreSavedPerScope()
        {
            // The nested Workbook class supplies the workbook that the workbook-scope settings are
            // stored on.
            var workbook = new Workbook();
            string centralArchive = Path.Combine(folder.Root, "Zentral");
            string workbookArchive = Path.Combine(folder.Root, "Mappe");
            using (var form = Open(new InvoiceManagementSettingsForm(workbook)))
            {
                // Index 0 is the central scope; the values saved from it are read back below with
                // SettingsStorageScope.Central.
                Assert.Equal(0, Find<ComboBox>(form, "ManagementStorageScope").SelectedIndex);
                SaveSettings(form, "ZE-{JJJJ}-", 5, 100, centralArchive);
                // A successful save closes the window.
                Assert.True(form.IsDisposed);
            }
            using (var form = Open(new InvoiceManagementSettingsForm(workbook)))
            {
                Assert.Equal("ZE-{JJJJ}-", FindAll<PaddedTextBox>(form)[0].Text);
                // Switching to the workbook shows its own values, still the defaults.
                Find<ComboBox>(form, "ManagementStorageScope").SelectedIndex = 1;
                // The workbook scope has nothing saved yet, so it shows the defaults: prefix
                // RE-{JJJJ}- and 4 digits.
                Assert.Equal("RE-{JJJJ}-", FindAll<PaddedTextBox>(form)[0].Text);
                Assert.Equal(4m, FindAll<PaddedNumericUpDown>(form)[0].Value);
                // A folder that cannot be created is reported, and the window stays open.
                File.WriteAllText(Path.Combine(folder.Root, "Datei"), "");
                // The failure shows exactly one box, captioned Rechnungsarchiv.
                Assert.Equal(new[] { "Rechnungsarchiv" }, AnswerMessageBoxes(() => SaveSettings(form, "XX-", 3, 7, Path.Combine(folder.Root, "Datei", "Archiv"))));
                Assert.False(form.IsDisposed);
                SaveSettings(form, "WB-", 3, 7, workbookArchive);
            }

            // Each scope holds its own four values, stored as strings, so 5 and 100 come back as
            // "5" and "100".
            Assert.Equal(new[] { "ZE-{JJJJ}-", "5", "100", centralArchive },
                new[] { "number.prefix", "number.digits", "number.start", "archive.root" }.Select(key => InvoiceManagementPreferences.Get(key, "", workbook, SettingsStorageScope.Central)));
            Assert.Equal(new[] { "WB-", "3", "7", workbookArchive },
                new[] { "number.prefix", "number.digits", "number.start", "archive.root" }.Select(key => InvoiceManagementPreferences.Get(key, "", workbook, SettingsStorageScope.Workbook)));
            // The last scope saved is the one the number series uses and the window opens with.
            Assert.Equal("WB-", InvoiceManagementPreferences.Get("number.prefix", "", workbook));
            // Saving also created the workbook's archive directory.
            Assert.True(Directory.Exists(workbookArchive));
            using (var form = Open(new InvoiceManagementSettingsForm(workbook)))
                Assert.Equal(1, Find<ComboBox>(form, "ManagementStorageScope").SelectedIndex);
        }

        /// <summary>
        /// With customers already stored, the import shows the workbook's buyer (not a listed
        /// customer), saving stores it, and "Neuer Kunde" starts blank, so saving adds a customer
        /// and leaves the others as they were.
        /// </summary>
        [Fact]
        public void CustomerManagementImportsSavesAndArchivesACustomer()
        {
            // Both customers are stored before the form opens; their ids are compared at the end
            // to show they are unchanged.
            var others = new[] { CustomerStore.Save(Customer("Meyer OHG", "10115", "Berlin")), CustomerStore.Save(Customer("Müller GmbH", "01067", "Dresden")) };
            var config = new MappingConfig { SheetName = "Rechnung" };
            string[] keys = { "BuyerName", "BuyerStreet", "BuyerPostcode", "BuyerCity", "BuyerCountry", "InvoiceDate", "DueDate" };
            // Maps the seven keys in order to B1 through B7 on the sheet Rechnung.
            for (int i = 0; i < keys.Length; i++) config.Get(keys[i]).Address = "B" + (i + 1);
            string path = Path.Combine(folder.Root, "Rechnung.xlsx");
            // The mapping is embedded as custom XML in the workbook. B5 holds lowercase "de", and
            // the two dates are cell values rather than text.
            File.WriteAllText(path, "[sheet Rechnung]\nB1: Schulz KG\nB2: Marktplatz 3\nB3: 80331\nB4: München\nB5: de\nB6 = 2025-03-01\nB7 = 2025-03-31\n"
                + "[customxml]\n" + config.ToXml() + "\n[end]\n");
            var excel = new ExcelStandIn.Application();
            excel.Workbooks.Open(path);

            using (var form = Open(new CustomerManagementForm(excel)))
            {
                Find<Button>(form, "CustomerImport").PerformClick();
                // The country comes back upper-cased as DE. Payment days are 30, the days from
                // 2025-03-01 to 2025-03-31. The number stays empty because nothing has been saved
                // yet.
                Assert.Equal(new[] { "Schulz KG", "Marktplatz 3", "80331", "München", "DE", "30", "" },
                    new[] { "name", "street", "postcode", "city", "country", "paymentDays", "number" }.Select(key => Find<TextBox>(form, "CustomerField_" + key).Text));
                // An imported customer is only stored by saving it.
                Assert.Empty(CustomerStore.Search("Schulz", true));
                // Filtering the list keeps the unsaved customer in the editor.
                Find<TextBox>(form, "CustomerSearch").Text = "M";
                // Typing a filter and clearing it again must not replace the imported, unsaved
                // customer in the editor.
                Find<TextBox>(form, "CustomerSearch").Text = "";
                Assert.Equal("Schulz KG", Find<TextBox>(form, "CustomerField_name").Text);
                Find<TextBox>(form, "CustomerField_email").Text = "rechnung@schulz.example";
                // A save shows a single confirmation captioned Kundenverwaltung.
                Assert.Equal(new[] { "Kundenverwaltung" }, AnswerMessageBoxes(() => Find<Button>(form, "CustomerSave").PerformClick()));

                CustomerRecord stored = CustomerStore.Search("Schulz", true).Single();
                // The 30 days from the import are stored as PaymentTermsDays, and the new customer
                // is not archived.
                Assert.Equal(new object[] { "Schulz KG", "rechnung@schulz.example", 30, false }, new object[] { stored.Name, stored.Email, stored.PaymentTermsDays, stored.Archived });
                var grid = Find<DataGridView>(form, "CustomerGrid");
                Assert.Equal(new[] { "Meyer OHG", "Müller GmbH", "Schulz KG" }, Names(grid));
                // After saving, the editor shows the customer number the store assigned.
                Assert.Equal(stored.CustomerNumber, Find<TextBox>(form, "CustomerField_number").Text);

                Find<Button>(form, "CustomerNew").PerformClick();
                // "Neuer Kunde" clears the name and number, so the next save creates a record
                // instead of updating Schulz.
                Assert.Equal(new[] { "", "" }, new[] { "name", "number" }.Select(key => Find<TextBox>(form, "CustomerField_" + key).Text));
                foreach (var field in new[] { new[] { "name", "Weber AG" }, new[] { "street", "Ring 9" }, new[] { "postcode", "04109" }, new[] { "city", "Leipzig" } })
                    Find<TextBox>(form, "CustomerField_" + field[0]).Text = field[1];
                Assert.Equal(new[] { "Kundenverwaltung" }, AnswerMessageBoxes(() => Find<Button>(form, "CustomerSave").PerformClick()));
                List<CustomerRecord> all = CustomerStore.Search("", true);
                Assert.Equal(new[] { "Meyer OHG", "Müller GmbH", "Schulz KG", "Weber AG" }, all.Select(customer => customer.Name));
                // The first three records keep their ids and cities, so saving Weber added a
                // record and overwrote none.
                Assert.Equal(others.Concat(new[] { stored }).Select(customer => customer.Id + " " + customer.City),
                    all.Take(3).Select(customer => customer.Id + " " + customer.City));

                AnswerMessageBoxes(() => Find<Button>(form, "CustomerArchive").PerformClick());
                // Archiving keeps the record in the store and only sets its flag.
                Assert.True(CustomerStore.Search("Weber", true).Single().Archived);
                Assert.Equal(new[] { "Meyer OHG", "Müller GmbH", "Schulz KG" }, Names(grid));
                // The form's only checkbox adds archived customers to the grid, marked with the
                // suffix "(archiviert)".
                FindAll<CheckBox>(form).Single().Checked = true;
                Assert.Equal("Weber AG (archiviert)", Names(grid).Last());
            }
        }

        /// <summary>
        /// Mono refuses to hand the licence notices (present beside the dll) to a viewer: the
        /// failure is reported and the About window stays open.
        /// </summary>
        [Fact]
        public void AboutReportsLicenceNoticesItCannotOpen()
        {
            // The notice file must exist, so the failure below comes from opening it, not from the
            // file being absent.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(AboutForm).Assembly.Location), "LICENSE.txt")));
            using (var about = Open(new AboutForm()))
            {
                Assert.Equal(new[] { "Lizenzhinweise" }, AnswerMessageBoxes(() => FindAll<Button>(about).Single(button => button.Text == "Lizenzhinweise öffnen").PerformClick()));
                Assert.True(about.Visible);
            }
        }

        private static void SaveSettings(Form form, string prefix, int digits, int start, string archive)
        {
            // Controls are taken by position in the control tree: texts[0] is the prefix, texts[1]
            // the archive path, numbers[0] the digits and numbers[1] the start value.
            List<PaddedTextBox> texts = FindAll<PaddedTextBox>(form);
            List<PaddedNumericUpDown> numbers = FindAll<PaddedNumericUpDown>(form);
            texts[0].Text = prefix;
            numbers[0].Value = digits;
            numbers[1].Value = start;
            texts[1].Text = archive;
            Find<Button>(form, "ManagementSave").PerformClick();
            // Pumping lets the form close, or show its error, before the caller checks.
            Pump();
        }

        private static CustomerRecord Customer(string name, string postcode, string city)
        {
            return new CustomerRecord { Name = name, Street = "Hauptstraße 1", Postcode = postcode, City = city };
        }

        private static DataGridViewRow Row(DataGridView grid, string number)
        {
            // Cell 0 holds the invoice number; Single fails the test if the number is missing or
            // appears twice.
            return grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[0].Value == number);
        }

        private static string[] Names(DataGridView grid)
        {
            // Column 1 is the name column in the customer grids this helper is used on.
            return grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[1].Value).ToArray();
        }

        /// <summary>
        /// Runs the action and confirms every message box it shows (Mono's own message box form),
        /// returning their captions.
        /// </summary>
        internal static List<string> AnswerMessageBoxes(Action action)
        {
            var captions = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Ticks are dispatched by the modal loop of whichever box is open, so they keep
                // firing while the action blocks.
                timer.Tick += delegate
                {
                    // OpenForms is copied first, because confirming a box closes it and changes
                    // the collection during the loop.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Boxes are recognised by their type name; other open forms, such as the
                        // window under test, are skipped.
                        if (!open.GetType().FullName.Contains("MessageBox")) continue;
                        Button confirm = FindAll<Button>(open).FirstOrDefault(button => button.Text == "Yes" || button.Text == "OK");
                        // A box without a Yes or OK button is left open and not counted.
                        if (confirm == null) continue;
                        captions.Add(open.Text);
                        confirm.PerformClick();
                    }
                };
                timer.Start();
                action();
                // Stopping after the action returns means no later tick can answer a box that
                // belongs to the next step.
                timer.Stop();
            }
            Pump();
            return captions;
        }

        internal static T Open<T>(T form) where T : Form
        {
            // Keeps the test windows out of the taskbar; Pump then lets Load and layout run before
            // anything is read.
            form.ShowInTaskbar = false;
            form.Show();
            Pump();
            return form;
        }

        /// <summary>
        /// Mono may apply a late ConfigureNotify from the X server after Show, so the size is
        /// awaited (up to 5 s) rather than read once.
        /// </summary>
        private static void AssertSize(Size expected, Form form)
        {
            // Polls with Pump until the size matches or 5000 ms have passed; the assert then
            // reports the last size seen.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (form.Size != expected && timer.ElapsedMilliseconds < 5000) Pump();
            Assert.Equal(expected, form.Size);
        }

        internal static void Pump()
        {
            // Eight rounds of DoEvents with 15 ms pauses give about 120 ms for queued and timer
            // messages to be handled.
            for (int i = 0; i < 8; i++)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        private static T Find<T>(Control root, string name) where T : Control
        {
            // Takes the first match in depth-first order, so for duplicate names the outermost,
            // earliest control wins.
            T found = FindAll<T>(root).FirstOrDefault(control => control.Name == name);
            // The failure message gives the missing control's name.
            Assert.True(found != null, name + " fehlt.");
            return found;
        }

        private static List<T> FindAll<T>(Control root) where T : Control
        {
            var result = new List<T>();
            // The root counts too; parents come before their children in child order, and
            // SaveSettings relies on that order.
            if (root is T typed) result.Add(typed);
            foreach (Control child in root.Controls) result.AddRange(FindAll<T>(child));
            return result;
        }

        /// <summary>The workbook members ScopedSettingsStore reaches through dynamic.</summary>
        public sealed class Workbook
        {
            public string Name = "Rechnung.xlsx";
            public bool Saved = true;
            public XmlParts CustomXMLParts = new XmlParts();
        }

        public sealed class XmlParts
        {
            internal readonly List<XmlPart> Parts = new List<XmlPart>();
            public int Count { get { return Parts.Count; } }
            /// <summary>
            /// Item is 1-based: Item(1) returns Parts[0].
            /// </summary>
            public XmlPart Item(int index) { return Parts[index - 1]; }
            public void Add(string xml) { Parts.Add(new XmlPart(this, xml)); }
        }

        public sealed class XmlPart
        {
            private readonly XmlParts owner;
            internal XmlPart(XmlParts parts, string xml) { owner = parts; XML = xml; }
            public string XML { get; private set; }
            /// <summary>
            /// The namespace is parsed from the XML on every read, so malformed XML throws here
            /// instead of when the part is added.
            /// </summary>
            public string NamespaceURI { get { return System.Xml.Linq.XDocument.Parse(XML).Root.Name.NamespaceName; } }
            /// <summary>
            /// Removes the part from its owner's list, so Count drops by one.
            /// </summary>
            public void Delete() { owner.Parts.Remove(this); }
        }
    }
}
