/*
 * Drives the invoice assistant and its related windows through their named controls, against a
 * workbook that is written as a text file and opened in ExcelStandIn.Application. OpenWorkbook
 * builds that file and returns the application. Each test then shows a window, calls Pump so
 * pending layout and events run before any control is looked up, and finds controls with Find or
 * All. The class belongs to the "Database" collection, so it never runs alongside the other
 * classes in it. Each test works inside a JournalTestFolder that it disposes at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class AssistantFormTests
    {
        /// <summary>
        /// A complete invoice on sheet "Rechnung": header fields in column B (label in A), lines
        /// from row 30, the mapping stored in the workbook. Fields named in leaveOut stay unmapped;
        /// the active cell is B60, which holds "Stadtwerke Kiel".
        /// </summary>
        private static ExcelStandIn.Application OpenWorkbook(string folder, bool storeMapping, params string[] leaveOut)
        {
            // Nineteen header values; only the two dates start with "=", which marks them to be
            // written as non-text cells rather than as text.
            var fields = new Dictionary<string, string>
            {
                { "SellerName", "Musterwerk Digital GmbH" }, { "SellerStreet", "Hafenstraße 1" }, { "SellerPostcode", "20457" },
                { "SellerCity", "Hamburg" }, { "SellerCountry", "DE" }, { "SellerVatId", "DE123456789" },
                { "SellerEmail", "rechnung@musterwerk.example" }, { "SellerPhone", "+49 40 123456" }, { "BuyerName", "Stadtverwaltung Kiel" }, { "BuyerStreet", "Fleethörn 9" },
                { "BuyerPostcode", "24103" }, { "BuyerCity", "Kiel" }, { "BuyerCountry", "DE" }, { "BuyerEmail", "rechnung@kiel.example" },
                { "InvoiceNumber", "RE-2026-0077" }, { "InvoiceDate", "=2026-08-12" }, { "DueDate", "=2026-09-11" },
                { "BuyerReference", "04011000-12345-67" }, { "PaymentIban", "DE89370400440532013000" }
            };
            // Line items are read from rows 30 to 40, with description, quantity, unit and unit
            // price in columns A to D. The header cells written below all lie in column B above
            // row 30, and B60 lies below the range.
            var config = new MappingConfig { SheetName = "Rechnung", LineStartRow = 30, LineEndRow = 40, LineDescriptionColumn = "A",
                LineQuantityColumn = "B", LineUnitColumn = "C", LineUnitPriceColumn = "D" };
            // B60 holds a value that no field maps to and is the active cell, so a test can assign
            // it with the take-active-cell button.
            var text = new StringBuilder("[sheet Rechnung]\nactive B60\nB60: Stadtwerke Kiel\n");
            // Rows are handed out only to fields that are written, so the header block runs from
            // B1 with no gap where a field is left out; with nothing left out it ends at B19.
            int row = 1;
            foreach (KeyValuePair<string, string> field in fields.Where(field => !leaveOut.Contains(field.Key)))
            {
                // The mapping and the sheet text get the same address, so the stored mapping
                // points at the cell that holds the value.
                config.Get(field.Key).Address = "B" + row;
                // A leading "=" is dropped and the value is written with " = ", the form also used
                // for the numbers in row 30; other values go in with ": " as text. With nothing
                // left out, InvoiceDate lands on row 16 as "B16 = 2026-08-12".
                text.Append(field.Value.StartsWith("=") ? "B" + row + " = " + field.Value.Substring(1) + "\n" : "B" + row + ": " + field.Value + "\n");
                row++;
            }
            // One line item, 3 Stunde at 120, in the columns the mapping names.
            text.Append("A30: Beratung\nB30 = 3\nC30: Stunde\nD30 = 120\n");
            // Without storeMapping the workbook carries no customxml block, so the mapping has to
            // come from the assistant; the first test relies on this when it expects exactly one
            // stored part after saving.
            if (storeMapping) text.Append("[customxml]\n" + config.ToXml() + "\n[end]\n");
            string path = Path.Combine(folder, "Rechnung.tfwb");
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            // The application is returned with the file already open, and the windows under test
            // read the workbook through it.
            var excel = new ExcelStandIn.Application();
            excel.Workbooks.Open(path);
            return excel;
        }

        [Fact]
        public void MappingAssistantTakesTheActiveCellAndSavesTheMappingInTheWorkbook()
        {
            using (var folder = new JournalTestFolder())
            {
                // BuyerName is left out and no mapping is stored, so its grid row starts unmapped.
                var excel = OpenWorkbook(folder.Root, false, "BuyerName");
                using (var form = Open(new AssistantForm(excel, true)))
                {
                    Find<ListBox>(form, "AssistantNavigation").SelectedIndex = 2;
                    var grid = Find<DataGridView>(form, "AssistantFieldGrid");
                    // Grid rows carry the field key in Tag; Single fails the test if BuyerName has
                    // no row or more than one.
                    DataGridViewRow buyer = grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Tag == "BuyerName");
                    // Making the row's address cell current tells the button which field receives
                    // the active cell.
                    grid.CurrentCell = buyer.Cells[1];
                    Find<Button>(form, "AssistantTakeActiveCell").PerformClick();
                    // The address comes back qualified with the quoted sheet name, and column 3
                    // shows what B60 holds.
                    Assert.Equal("'Rechnung'!B60", buyer.Cells[1].Value);
                    Assert.Equal("Stadtwerke Kiel", buyer.Cells[3].Value);

                    // Storage scope 1 stores the mapping in the workbook, where it is counted as a
                    // custom XML part once the form has closed.
                    Find<ComboBox>(form, "AssistantStorageScope").SelectedIndex = 1;
                    Find<Button>(form, "AssistantSave").PerformClick();
                    Assert.Contains("gespeichert", Find<Label>(form, "AssistantStatus").Text);

                    // The mapping assistant checks, but creates nothing.
                    Find<ListBox>(form, "AssistantNavigation").SelectedIndex = 8;
                    Assert.False(Find<Button>(form, "AssistantCreate").Visible);
                }

                // The workbook started with no stored part, so a count of one means the save added
                // exactly one.
                Assert.Equal(1, excel.ActiveWorkbook.CustomXMLParts.Count);
                // Loading through ExcelInvoiceReader shows that the saved mapping round-trips with
                // the address that was picked.
                MappingConfig saved = new ExcelInvoiceReader(excel).LoadOrDetectConfig();
                Assert.Equal("'Rechnung'!B60", saved.Get("BuyerName").Address);
            }
        }

        [Fact]
        public void RibbonValidationOpensTheCheckStepWithTheMissingItem()
        {
            using (var folder = new JournalTestFolder())
            {
                // BuyerName and BuyerReference are left out while the rest of the mapping is
                // stored, which gives exactly two missing items.
                var excel = OpenWorkbook(folder.Root, true, "BuyerName", "BuyerReference");
                using (var form = Open(new AssistantForm(excel, AssistantOutputMode.XRechnung)))
                {
                    // The ribbon entry point moves the window to navigation entry 8, the check
                    // step, without the test selecting it.
                    form.RunValidationFromRibbon();

                    Assert.Equal(8, Find<ListBox>(form, "AssistantNavigation").SelectedIndex);
                    string list = Find<TextBox>(form, "AssistantCheckList").Text;
                    Assert.Contains("Der Name des Käufers fehlt (BR-07).", list);
                    // The XRechnung assistant checks the XRechnung rules too.
                    Assert.Contains("(BR-DE-15)", list);
                    // The count matches the two fields that were left out.
                    Assert.Contains("2 Angaben fehlen", Find<Label>(form, "AssistantCheckStatus").Text);
                }
            }
        }

        [Theory]
        [InlineData(false, typeof(GeneratedInvoicePreviewForm), "RE-2026-0077.pdf")]
        [InlineData(true, typeof(XRechnungResultForm), "RE-2026-0077.xml")]
        public void CreationOpensTheResultWindowAndRefusesTheNumberAgain(bool xrechnung, Type resultWindow, string file)
        {
            using (var folder = new JournalTestFolder())
            {
                // The archive root is set centrally to a folder inside the test folder, so the
                // created file can be looked for there.
                string archive = Path.Combine(folder.Root, "Archiv");
                InvoiceManagementPreferences.Set("archive.root", archive, null, SettingsStorageScope.Central);
                // Every field is mapped and the mapping is stored, so no missing item can block
                // creation.
                var excel = OpenWorkbook(folder.Root, true);
                using (var form = Open(new AssistantForm(excel, xrechnung ? AssistantOutputMode.XRechnung : AssistantOutputMode.Zugferd)))
                {
                    Find<ListBox>(form, "AssistantNavigation").SelectedIndex = 8;
                    var create = Find<Button>(form, "AssistantCreate");
                    // A result window another test left open is not taken for this one.
                    List<Form> before = Application.OpenForms.Cast<Form>().ToList();
                    create.PerformClick();
                    // The result window does not block the click, so messages are pumped before
                    // the test looks for it.
                    Pump();
                    try
                    {
                        // The status label text is used as the failure message, so a failed
                        // creation shows its reason.
                        Assert.True(Application.OpenForms.Cast<Form>().Any(open => open.GetType() == resultWindow && !before.Contains(open)), Find<Label>(form, "AssistantStatus").Text);
                        // The file is named after the invoice number, with .pdf for ZUGFeRD and
                        // .xml for XRechnung.
                        Assert.True(File.Exists(Path.Combine(archive, file)));
                    }
                    finally
                    {
                        // Every open window of this type is closed, including ones left by earlier
                        // tests, so none stays open for later tests. ToList copies the list before
                        // closing changes OpenForms.
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open.GetType() == resultWindow).ToList()) open.Close();
                    }

                    // The same number again is refused, with the reason in the window; the check
                    // does not depend on the format, so one row covers it.
                    if (xrechnung) return;
                    create.PerformClick();
                    // The first creation fixed the number for good, so the second click is refused
                    // and the status says why.
                    Assert.Contains("bereits endgültig vergeben", Find<Label>(form, "AssistantStatus").Text);
                    Assert.Contains("RE-2026-0077", Find<TextBox>(form, "AssistantCheckList").Text);
                    // The journal still holds only the first invoice: the refused attempt recorded
                    // nothing.
                    Assert.Single(InvoiceJournalStore.ListInvoices());
                }
            }
        }

        [Fact]
        public void PreviewAndTemplateWindowsOpenOnTheWorkbookAndTheTemplateOpensTheMappingAssistant()
        {
            using (var folder = new JournalTestFolder())
            {
                // With a complete, stored mapping, the preview reports the invoice as complete.
                var excel = OpenWorkbook(folder.Root, true);
                using (var preview = new InvoicePreviewForm(excel))
                {
                    preview.ShowInTaskbar = false;
                    preview.Show();
                    Pump();
                    Assert.Contains(All<Label>(preview), label => label.Text == "✓ vollständig");
                }

                using (var template = new TemplatePreparationForm(excel))
                {
                    template.ShowInTaskbar = false;
                    template.Show();
                    Pump();
                    string opened = null;
                    // The mapping assistant opens modally; the timer closes it once it is shown.
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        // Ticks run inside the modal loop that the button click enters, so the
                        // handler can find and close the assistant while PerformClick is still
                        // waiting.
                        timer.Tick += delegate
                        {
                            AssistantForm assistant = Application.OpenForms.OfType<AssistantForm>().FirstOrDefault();
                            // Until the assistant is open, the tick does nothing and the timer
                            // keeps polling every 100 ms.
                            if (assistant == null) return;
                            timer.Stop();
                            opened = assistant.Text;
                            assistant.Close();
                        };
                        timer.Start();
                        // Returns only after the timer has closed the modal assistant.
                        All<Button>(template).Single(button => button.Text == "Felder zuordnen und Mindestangaben prüfen").PerformClick();
                    }
                    Assert.Equal("Rechnungsfelder zuordnen – TabellenFaktura", opened);
                    Assert.Contains(All<Label>(template), label => label.Text.StartsWith("19 von 40 Rechnungsfeldern"));

                    // Cancelling a second pick in Excel keeps the cells chosen before.
                    string answer = "'Rechnung'!$C$30:$C$40";
                    // The handler returns whatever answer holds at call time; setting it to null
                    // before the second click makes that pick a cancel.
                    excel.InputBoxHandler = (prompt, title) => answer;
                    Button select = All<Button>(template).Single(button => button.Text == "Zellen in Excel auswählen");
                    select.PerformClick();
                    answer = null;
                    select.PerformClick();
                    // Exactly one message box text is expected, so any additional or different
                    // message fails here.
                    Assert.Equal(new[] { "Excel-Vorlage vorbereitet" }, WindowTests.AnswerMessageBoxes(() => All<Button>(template).Single(button => button.Text == "Auswahlliste einrichten").PerformClick()));
                }
            }
        }

        [Fact]
        public void LayoutRuntimeDiagnosticsWritesItsReport()
        {
            using (var folder = new JournalTestFolder())
            {
                string output = Path.Combine(folder.Root, "Layout");
                string report = null;
                Exception error = null;
                // The check insists on a single-threaded apartment, as WinForms on Windows does.
                var thread = new Thread(() =>
                {
                    // The exception is caught and kept, because an unhandled exception on this
                    // thread would end the test process instead of failing the test; it is checked
                    // once the thread has finished.
                    try { report = LayoutRuntimeDiagnostics.Run(output); }
                    catch (Exception ex) { error = ex; }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Join waits for the run to end, so report and error hold their final values when
                // they are read.
                thread.Join();

                Assert.Null(error);
                // Run returns the path of the report it wrote.
                string text = File.ReadAllText(report);
                Assert.Contains("OK Info Resize 5", text);
                // The screenshot check that follows samples every 25th pixel in row-major order,
                // width times height over 25 samples in all. In a 200 by 100 shot, sample 9 is
                // offset 225, at x 25 and y 1. More than one distinct colour must turn up.
                Assert.Contains("OK Leerer Freischaltcode", text);
                // A screenshot shows the window's controls, not one flat colour.
                using (var shot = new System.Drawing.Bitmap(Path.Combine(output, "invoice-journal-layout.png")))
                    Assert.True(Enumerable.Range(0, shot.Width * shot.Height / 25).Select(i => shot.GetPixel(i * 25 % shot.Width, i * 25 / shot.Width)).Distinct().Count() > 1);
            }
        }

        /// <summary>
        /// Shows the form without a taskbar entry and without blocking, then pumps messages so it
        /// has laid itself out before the test reads it.
        /// </summary>
        private static AssistantForm Open(AssistantForm form)
        {
            form.ShowInTaskbar = false;
            form.Show();
            Pump();
            return form;
        }

        /// <summary>
        /// Runs eight rounds of queued message processing with a 15 ms pause each, about 120 ms or
        /// more, so timers, layout and deferred work get a chance to run.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 8; i++)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Collects every descendant of type T depth-first, listing a child's own descendants
        /// before the child; the root itself is not included.
        /// </summary>
        private static IEnumerable<T> All<T>(Control root) where T : Control
        {
            return root.Controls.Cast<Control>().SelectMany(child => All<T>(child).Concat(child is T typed ? new[] { typed } : new T[0]));
        }

        /// <summary>
        /// Searches the whole control tree by name; Single fails on a missing or repeated name, and
        /// the cast fails on a wrong type.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }
    }
}
