/*
 * Checks the services around invoicing: settings kept per workbook or centrally, e-mail templates
 * and the invoice context behind them, Outlook signature choice, and the refusal paths of the
 * setup launcher. The settings tests join the "Database" collection. They use both an ExcelStandIn
 * workbook saved to disk and an in-memory WindowTests workbook, which BusyWorkbook wraps so that
 * its first read fails.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [Collection("Database")]
    public class ScopedSettingsStoreTests
    {
        [Fact]
        public void WorkbookValueSurvivesSaveAndReopenOfAHandWrittenWorkbook()
        {
            // Writing to a temp .xlsx path makes save and reopen go through a real file, and the
            // finally block deletes it.
            string path = Path.Combine(Path.GetTempPath(), "tf-settings-" + Guid.NewGuid().ToString("N") + ".xlsx");
            File.WriteAllText(path, "[sheet Rechnung]\nA1: Rechnung\n");
            try
            {
                var app = new ExcelStandIn.Application();
                dynamic workbook = app.Workbooks.Open(path);
                Assert.False(ScopedSettingsStore.HasWorkbookValue(workbook, "email", "profile.xml"));
                ScopedSettingsStore.Set("email", "profile.xml", "<EmailSettings/>", workbook, SettingsStorageScope.Workbook);
                ScopedSettingsStore.Set("email", "profile.xml", "<EmailSettings><MessageFormat>text</MessageFormat></EmailSettings>", workbook, SettingsStorageScope.Workbook);
                // A settings write marks the workbook as unsaved, and Save then writes the part
                // into the file.
                Assert.False((bool)workbook.Saved);
                workbook.Save();

                dynamic reopened = new ExcelStandIn.Application().Workbooks.Open(path);
                // Writing twice leaves one settings part, not two.
                Assert.Equal(1, (int)reopened.CustomXMLParts.Count);
                Assert.True(ScopedSettingsStore.HasWorkbookValue(reopened, "email", "profile.xml"));
                Assert.Equal("text", EmailTemplateSettings.Load(reopened, SettingsStorageScope.Workbook).MessageFormat);
                // The caption must quote the file name in German quotation marks.
                Assert.Equal("diese Excel-Datei („" + Path.GetFileName(path) + "“)", ScopedSettingsStore.WorkbookCaption(reopened));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WorkbookScopeNeedsAWorkbookToWrite()
        {
            // With no workbook, a read falls back to the given default, while a write has nowhere
            // to go and throws.
            Assert.Equal("vorgabe", ScopedSettingsStore.Get("email", "x", "vorgabe", null, SettingsStorageScope.Workbook));
            Assert.Throws<InvalidOperationException>(() => ScopedSettingsStore.Set("email", "x", "y", null, SettingsStorageScope.Workbook));
        }

        [Fact]
        public void AWriteThatCannotReadTheWorkbookKeepsItsOtherSettings()
        {
            // A value stored under one section must survive a failed write to another section.
            var workbook = new WindowTests.Workbook();
            ScopedSettingsStore.Set("invoiceManagement", "number.prefix", "WB-", workbook, SettingsStorageScope.Workbook);
            // The wrapper fails the first read of the parts, so the email write throws, and the
            // prefix written earlier must still be readable afterwards.
            Assert.Throws<InvalidOperationException>(() => ScopedSettingsStore.Set("email", "profile.xml", "<EmailSettings/>", new BusyWorkbook(workbook), SettingsStorageScope.Workbook));
            Assert.Equal("WB-", ScopedSettingsStore.Get("invoiceManagement", "number.prefix", "", workbook, SettingsStorageScope.Workbook));
        }

        /// <summary>A workbook whose first read of its parts fails because Excel is busy.</summary>
        public sealed class BusyWorkbook
        {
            private readonly WindowTests.Workbook workbook;
            /// <summary>
            /// Only the first read of CustomXMLParts fails; once the flag is cleared, reads reach
            /// the wrapped workbook.
            /// </summary>
            private bool busy = true;

            public BusyWorkbook(WindowTests.Workbook workbook) { this.workbook = workbook; }

            public WindowTests.XmlParts CustomXMLParts
            {
                get
                {
                    if (!busy) return workbook.CustomXMLParts;
                    busy = false;
                    // Raises a COMException carrying an HRESULT, the kind of failure Excel reports
                    // through COM.
                    throw new System.Runtime.InteropServices.COMException("Die Anwendung ist beschäftigt.", unchecked((int)0x8001010A));
                }
            }

            /// <summary>
            /// Offers only a setter, which forwards to the wrapped workbook.
            /// </summary>
            public bool Saved { set { workbook.Saved = value; } }
        }
    }

    public class EmailTemplateTests
    {
        [Fact]
        public void PlaceholdersAreFilledRegardlessOfCaseAndUnknownOnesStay()
        {
            EmailInvoiceContext context = EmailInvoiceContext.Example();
            // Placeholder names must match regardless of case, the amount must be formatted in
            // German style, and an unknown placeholder must stay as written.
            string text = EmailTemplateEngine.Apply("{rechnungsnummer} vom {Rechnungsdatum}, fällig {Fälligkeitsdatum}: {Betrag} {Währung} an {Leitweg-ID} ({Dateiname}) {Unbekannt}", context);
            Assert.Equal("RE-2026-100 vom 12.08.2026, fällig 11.09.2026: 1.487,50 EUR an 04011000-12345-67 (Rechnung_RE-2026-100.pdf) {Unbekannt}", text);
            context.DueDate = null;
            // A missing due date fills its placeholder with nothing.
            Assert.Equal("fällig ", EmailTemplateEngine.Apply("fällig {Fälligkeitsdatum}", context));
        }

        /// <summary>
        /// Recipients may be separated by semicolons or commas. Every part must be a valid address,
        /// and a list made only of separators is invalid.
        /// </summary>
        [Theory]
        [InlineData("a@example.com; b@example.com, c@example.com", true)]
        [InlineData("a@example.com; kein-empfaenger", false)]
        [InlineData(" ; , ", false)]
        public void RecipientListsAreCheckedPartByPart(string recipients, bool valid)
        {
            Assert.Equal(valid, EmailTemplateEngine.ValidRecipients(recipients));
        }

        [Fact]
        public void InvoiceXmlGivesTheContextAndTheGrandTotalStandsInForAMissingDueAmount()
        {
            const string xml = "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\" xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\" xmlns:udt=\"urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100\">"
                + "<rsm:ExchangedDocument><ram:ID>RE-7</ram:ID><ram:IssueDateTime><udt:DateTimeString format=\"102\">20260301</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>"
                + "<rsm:SupplyChainTradeTransaction><ram:ApplicableHeaderTradeAgreement><ram:BuyerReference>991-1</ram:BuyerReference>"
                + "<ram:SellerTradeParty><ram:Name>Muster GmbH</ram:Name></ram:SellerTradeParty>"
                + "<ram:BuyerTradeParty><ram:Name>Amt</ram:Name><ram:URIUniversalCommunication><ram:URIID schemeID=\"EM\">rechnung@amt.example</ram:URIID></ram:URIUniversalCommunication></ram:BuyerTradeParty></ram:ApplicableHeaderTradeAgreement>"
                + "<ram:ApplicableHeaderTradeSettlement><ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:GrandTotalAmount>1487.5</ram:GrandTotalAmount></ram:SpecifiedTradeSettlementHeaderMonetarySummation></ram:ApplicableHeaderTradeSettlement>"
                + "</rsm:SupplyChainTradeTransaction></rsm:CrossIndustryInvoice>";

            EmailInvoiceContext context = EmailInvoiceContext.FromInvoiceXml(xml, "RE-7.xml");

            // An .xml name is expected to give XRechnung, and an empty text with a .pdf name to
            // give ZUGFeRD-Rechnung.
            Assert.Equal("XRechnung", context.DocumentType);
            Assert.Equal("RE-7", context.InvoiceNumber);
            Assert.Equal(new DateTime(2026, 3, 1), context.InvoiceDate);
            Assert.Equal("rechnung@amt.example", context.RecipientEmail);
            Assert.Equal("991-1", context.BuyerReference);
            // The XML names no currency, so EUR is expected.
            Assert.Equal("EUR", context.Currency);
            // The summation holds no due amount, so the grand total of 1487.5 is used and shown as
            // 1.487,50.
            Assert.Equal("1.487,50", context.Amount);
            // The XML gives no due date, so DueDate stays null.
            Assert.Null(context.DueDate);
            Assert.Equal("ZUGFeRD-Rechnung", EmailInvoiceContext.FromInvoiceXml("", "RE-7.pdf").DocumentType);
        }

        /// <summary>
        /// With mode none no signature is chosen. With specific, the chosen name must match
        /// regardless of case. With automatic, the expected choice is the signature whose name
        /// contains the account, even a partial one such as muster, and otherwise the Outlook
        /// default standard, matched to Standard.
        /// </summary>
        [Theory]
        [InlineData("none", "", "info@muster.example", "")]
        [InlineData("specific", "Kurz", "info@muster.example", "kurz")]
        [InlineData("automatic", "", "info@muster.example", "Lang (info@muster.example)")]
        [InlineData("automatic", "", "muster", "Lang (info@muster.example)")]
        [InlineData("automatic", "", "anderes@konto.example", "Standard")]
        public void SignatureIsResolvedByModeAccountAndOutlookDefault(string mode, string selected, string account, string expected)
        {
            string[] available = { "", "kurz", "Lang (info@muster.example)", "Standard" };
            Assert.Equal(expected, OutlookDraftService.ResolveSignatureName(mode, selected, account, available, "standard"));
        }
    }

    public class SetupLauncherTests
    {
        /// <summary>
        /// One case passes an unknown switch and the other passes two actions at once; both must
        /// end with 1603, the Windows Installer code for a fatal installation error.
        /// </summary>
        [Theory]
        [InlineData("/quiet", "/unknown")]
        [InlineData("/quiet", "/install", "/repair")]
        public void RefusedOptionsEndWithInstallerError1603(params string[] args)
        {
            // Loads the launcher type by name from the setup assembly and calls its non-public
            // static Main through reflection, passing the test's arguments as one string array.
            Type launcher = Type.GetType("InstallerLauncher, TabellenFaktura.Setup", true);
            MethodInfo main = launcher.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(1603, (int)main.Invoke(null, new object[] { args }));
        }
    }
}
