/*
 * Tests the e-mail draft window and the result windows that open it: template storage per scope,
 * filling placeholders from invoice XML, error messages, layout and resize grips. xUnit makes a
 * new instance for each test, so each test gets its own JournalTestFolder, which Dispose removes
 * afterwards. CiiXml is a minimal invoice holding only the values the e-mail placeholders use.
 * Windows are opened through Open, which shows them and pumps messages, and are then driven by
 * control names found anywhere in their tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class EmailDraftFormTests : IDisposable
    {
        private const string CiiXml =
            "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\"" +
            " xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\"" +
            " xmlns:udt=\"urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100\">" +
            "<rsm:ExchangedDocument><ram:ID>R-2026-7</ram:ID><ram:IssueDateTime><udt:DateTimeString format=\"102\">20260301</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>" +
            "<rsm:SupplyChainTradeTransaction><ram:ApplicableHeaderTradeAgreement><ram:BuyerReference>991-12345-06</ram:BuyerReference>" +
            "<ram:SellerTradeParty><ram:Name>Musterwerk GmbH</ram:Name></ram:SellerTradeParty>" +
            "<ram:BuyerTradeParty><ram:Name>Stadt Beispiel</ram:Name><ram:URIUniversalCommunication><ram:URIID schemeID=\"EM\">rechnung@stadt.example</ram:URIID></ram:URIUniversalCommunication></ram:BuyerTradeParty>" +
            "</ram:ApplicableHeaderTradeAgreement><ram:ApplicableHeaderTradeSettlement><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>" +
            "<ram:SpecifiedTradePaymentTerms><ram:DueDateDateTime><udt:DateTimeString format=\"102\">20260331</udt:DateTimeString></ram:DueDateDateTime></ram:SpecifiedTradePaymentTerms>" +
            "<ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:DuePayableAmount>1234.5</ram:DuePayableAmount></ram:SpecifiedTradeSettlementHeaderMonetarySummation>" +
            "</ram:ApplicableHeaderTradeSettlement></rsm:SupplyChainTradeTransaction></rsm:CrossIndustryInvoice>";

        private readonly JournalTestFolder folder = new JournalTestFolder();

        public void Dispose()
        {
            folder.Dispose();
        }

        [Fact]
        public void TemplatesAreSavedPerScopeAndReadBack()
        {
            // A blank ExcelStandIn workbook gives the workbook scope somewhere to store templates.
            object workbook = new ExcelStandIn.Application().Workbooks.Add();
            // Scope 0 saves centrally and scope 1 in the workbook; each save goes through its own
            // window.
            SaveFromWindow(workbook, 0, "Zentral {Rechnungsnummer}");
            SaveFromWindow(workbook, 1, "Mappe {Rechnungsnummer}");

            using (var form = Open(new EmailDraftForm(EmailInvoiceContext.Example(), true, false, workbook)))
            {
                var scope = Find<ComboBox>(form, "EmailStorageScope");
                // The scope saved last is chosen again.
                Assert.Equal(1, scope.SelectedIndex);
                Assert.Equal("Mappe {Rechnungsnummer}", Find<TextBox>(form, "EmailSubjectTemplate").Text);
                // The preview fills {Rechnungsnummer} from the example invoice, RE-2026-100.
                Assert.Equal("Mappe RE-2026-100", Find<TextBox>(form, "EmailPreviewSubject").Text);
                // Switching the scope reloads the template stored for that scope.
                scope.SelectedIndex = 0;
                Assert.Equal("Zentral {Rechnungsnummer}", Find<TextBox>(form, "EmailSubjectTemplate").Text);
            }
            // The workbook save used format entry 2, which reads back as "text".
            Assert.Equal("text", EmailTemplateSettings.Load(workbook, SettingsStorageScope.Workbook).MessageFormat);
        }

        [Fact]
        public void SavingInTheWorkbookWithoutWorkbookIsExplainedInTheWindow()
        {
            // No workbook is passed, so a save with scope 1 has nowhere to go.
            using (var form = Open(new EmailDraftForm(EmailInvoiceContext.Example(), true)))
            {
                Find<ComboBox>(form, "EmailStorageScope").SelectedIndex = 1;
                Find<Button>(form, "EmailSave").PerformClick();
                Pump();
                // The window stays open and explains the problem instead of closing.
                Assert.True(form.Visible);
                Assert.Contains("Arbeitsmappe geöffnet", Find<Label>(form, "EmailStatus").Text);
            }
        }

        [Fact]
        public void PreviewFillsThePlaceholdersFromTheInvoiceXml()
        {
            // The path only names the invoice file; the file itself is not created here.
            var context = EmailInvoiceContext.FromInvoiceXml(CiiXml, Path.Combine(folder.Root, "R-2026-7.xml"));
            using (var form = Open(new EmailDraftForm(context)))
            {
                Assert.Equal("rechnung@stadt.example", Find<TextBox>(form, "EmailRecipient").Text);
                // 20260301 in the XML shows as 01.03.2026, and the .xml path gives the XRechnung
                // subject.
                Assert.Equal("XRechnung R-2026-7 vom 01.03.2026", Find<TextBox>(form, "EmailPreviewSubject").Text);
                // 1234.5 is shown in German form as 1.234,50.
                Assert.Contains("über 1.234,50 EUR", Find<TextBox>(form, "EmailPreviewBody").Text);
                Assert.Contains("bis zum 31.03.2026", Find<TextBox>(form, "EmailPreviewBody").Text);

                // A placeholder button inserts into the message text.
                Find<TextBox>(form, "EmailBodyTemplate").Text = "";
                // First takes the earliest button with this text, in case the placeholder appears
                // more than once.
                FindAll<Button>(form).First(button => button.Text == "{Leitweg-ID}").PerformClick();
                Assert.Equal("{Leitweg-ID}", Find<TextBox>(form, "EmailBodyTemplate").Text);
                // {Leitweg-ID} is filled from the BuyerReference in the XML.
                Assert.Equal("991-12345-06", Find<TextBox>(form, "EmailPreviewBody").Text);
            }
        }

        /// <summary>
        /// First row: a malformed address with the file present. Second row: a valid address but no
        /// file.
        /// </summary>
        [Theory]
        [InlineData("buchhaltung(at)stadt.example", true, "Die Empfängeradresse ist ungültig.")]
        [InlineData("rechnung@stadt.example", false, "Die fertige Rechnungsdatei wurde nicht gefunden.")]
        public void DraftErrorsStayInTheWindow(string recipient, bool attachmentExists, string expected)
        {
            string attachment = Path.Combine(folder.Root, "R-2026-7.xml");
            // Only the row that needs the attachment writes it.
            if (attachmentExists) File.WriteAllText(attachment, CiiXml);
            using (var form = Open(new EmailDraftForm(EmailInvoiceContext.FromInvoiceXml(CiiXml, attachment))))
            {
                Find<TextBox>(form, "EmailRecipient").Text = recipient;
                Find<Button>(form, "EmailDraft").PerformClick();
                Pump();
                Assert.True(form.Visible);
                string status = Find<Label>(form, "EmailStatus").Text;
                Assert.Contains(expected, status);
                // An invalid address is refused by the window itself, before OutlookDraftService
                // (whose own refusal would come with the draft error prefix).
                Assert.Equal(attachmentExists, status.StartsWith(expected, StringComparison.Ordinal));
            }
        }

        [Fact]
        public void SettingsWindowOpensQuicklyAndItsGripResizesTheHost()
        {
            // The first window of a process also pays for starting WinForms on X. The layout check
            // opens the About window before this one, so a plain window goes first here.
            using (Open(new Form())) { }
            // Times only the opening of the settings window, after the warm-up window above.
            var timer = Stopwatch.StartNew();
            using (var form = Open(new EmailDraftForm(EmailInvoiceContext.Example(), true, isEditing: true)))
            {
                timer.Stop();
                // The elapsed time is used as the failure message.
                Assert.True(timer.ElapsedMilliseconds < 1500, timer.ElapsedMilliseconds + " ms");
                // Waits up to about five seconds until the hint no longer says the accounts are
                // being read.
                WaitFor(() => !Find<Label>(form, "EmailOutlookHint").Text.Contains("werden gelesen"));
                // Outlook cannot be asked here: the window stays usable and says so.
                Assert.True(Find<ComboBox>(form, "EmailAccount").Items.Count > 0 || Find<Label>(form, "EmailOutlookHint").Visible);

                // In every section block, the first label in column 0 must start within 2 pixels
                // of the heading, measured where content begins inside the padding.
                List<TableLayoutPanel> sections = FindAll<TableLayoutPanel>(form).Where(item => item.Name == "SectionBlock").ToList();
                Assert.True(sections.Count >= 3);
                foreach (TableLayoutPanel section in sections)
                {
                    Control heading = section.Controls.Cast<Control>().Single(item => item.Name == "SectionHeading");
                    Control label = section.Controls.Cast<Control>().First(item => item is Label && item != heading && section.GetCellPosition(item).Column == 0);
                    Assert.InRange(ScreenLeft(label) - ScreenLeft(heading), -2, 2);
                }

                // Clearing the minimum size lets the window shrink to 780 by 820.
                form.MinimumSize = Size.Empty;
                form.Size = new Size(780, 820);
                Pump();
                List<TextAreaResizeGrip> grips = FindAll<TextAreaResizeGrip>(form);
                // Two text areas have grips, each at least 44 by 30 pixels.
                Assert.Equal(2, grips.Count);
                Assert.All(grips, grip => Assert.True(grip.Width >= 44 && grip.Height >= 30));
                // Growing the window leaves the text area height unchanged; only the grip changes
                // it, by exactly the amount asked.
                int before = grips[0].ResizeHost.Height;
                form.Size = new Size(1050, 1000);
                Pump();
                Assert.Equal(before, grips[0].ResizeHost.Height);
                grips[0].ResizeBy(100);
                Pump();
                Assert.Equal(before + 100, grips[0].ResizeHost.Height);
            }
        }

        [Theory]
        [InlineData(".xml", "XRechnung R-2026-7 vom 01.03.2026")]
        [InlineData(".pdf", "ZUGFeRD-Rechnung R-2026-7 vom 01.03.2026")]
        public void ResultWindowShowsItsXmlAndOpensTheDraftWindow(string extension, string subject)
        {
            string path = Path.Combine(folder.Root, "R-2026-7" + extension);
            // .xml gets the XRechnung result window and anything else the generated-invoice
            // preview; both receive the same XML.
            Form result = extension == ".xml" ? (Form)new XRechnungResultForm(path, CiiXml) : new GeneratedInvoicePreviewForm(path, CiiXml);
            using (Open(result))
            {
                Assert.Contains(FindAll<RichTextBox>(result), box => box.Text.Contains("<ram:ID>R-2026-7</ram:ID>"));
                string seen = null;
                using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // The draft window is modal, so it is read and closed from a timer.
                    closer.Tick += delegate
                    {
                        // Visible skips a draft window that exists but is not shown.
                        EmailDraftForm draft = Application.OpenForms.OfType<EmailDraftForm>().FirstOrDefault(item => item.Visible);
                        if (draft == null) return;
                        closer.Stop();
                        seen = Find<TextBox>(draft, "EmailPreviewSubject").Text;
                        draft.Close();
                    };
                    closer.Start();
                    // The click waits in the draft window's modal loop until the timer closes it.
                    FindAll<Button>(result).Single(button => button.Text == "Per E-Mail senden").PerformClick();
                }
                // The subject wording follows the file type: XRechnung for .xml, ZUGFeRD-Rechnung
                // for .pdf.
                Assert.Equal(subject, seen);
            }
        }

        /// <summary>
        /// Opens a settings window on the workbook, saves subject and format in the given scope,
        /// and checks that the window went away. Workbook scope uses format entry 2, central scope
        /// entry 0.
        /// </summary>
        private static void SaveFromWindow(object workbook, int scope, string subject)
        {
            using (var form = Open(new EmailDraftForm(EmailInvoiceContext.Example(), true, false, workbook)))
            {
                Find<ComboBox>(form, "EmailStorageScope").SelectedIndex = scope;
                Find<TextBox>(form, "EmailSubjectTemplate").Text = subject;
                Find<ComboBox>(form, "EmailFormat").SelectedIndex = scope == 1 ? 2 : 0;
                Find<Button>(form, "EmailSave").PerformClick();
                Pump();
                // Saving closes the settings window.
                Assert.True(form.IsDisposed || !form.Visible);
            }
        }

        /// <summary>
        /// Shows the form without a taskbar entry and without blocking, then pumps messages so it
        /// is laid out before it is read; returns it with its own type.
        /// </summary>
        private static T Open<T>(T form) where T : Form
        {
            form.ShowInTaskbar = false;
            form.Show();
            Pump();
            return form;
        }

        /// <summary>
        /// Screen x where the control's content starts: the left edge of its client area plus its
        /// left padding.
        /// </summary>
        private static int ScreenLeft(Control control)
        {
            return control.RectangleToScreen(control.ClientRectangle).Left + control.Padding.Left;
        }

        /// <summary>
        /// Eight rounds of message processing with a 15 ms pause each, about 120 ms or more in all.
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
        /// Pumps until the condition holds or about five seconds have passed, then asserts it once
        /// more, so a condition met on the last round still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var timer = Stopwatch.StartNew();
            while (!condition() && timer.ElapsedMilliseconds < 5000) Pump();
            Assert.True(condition());
        }

        /// <summary>
        /// Finds the single control of type T with this name anywhere in the tree, the root
        /// included; Single fails on none or several.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            return FindAll<T>(root).Single(control => control.Name == name);
        }

        /// <summary>
        /// Collects the root and all descendants of type T, each control before its children.
        /// </summary>
        private static List<T> FindAll<T>(Control root) where T : Control
        {
            var result = new List<T>();
            if (root is T typed) result.Add(typed);
            foreach (Control child in root.Controls) result.AddRange(FindAll<T>(child));
            return result;
        }
    }
}
