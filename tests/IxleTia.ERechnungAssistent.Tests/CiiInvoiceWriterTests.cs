/*
 * Checks the CII invoice XML that CiiInvoiceWriter.CreateXml produces from the
 * SampleInvoices.Complete data. It covers reading the header back through EmailInvoiceContext, the
 * totals and their parts in the settlement block, the document context that depends on the
 * profile, and credit-note and tax-exemption details. Each test parses the XML with LINQ to XML
 * and looks elements up in the rsm and ram namespaces held in the two static fields, reading
 * amounts through Amount and Sum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    public class CiiInvoiceWriterTests
    {
        private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";

        [Fact]
        public void TwoRateInvoiceReadsBackAndCarriesTheInvoiceSums()
        {
            InvoiceData invoice = SampleInvoices.Complete();
            // Half-cent amounts as Excel may give them; the XML states them rounded.
            invoice.DocumentAllowance = 10.005m;
            invoice.PrepaidAmount = 100.005m;

            string xml = CiiInvoiceWriter.CreateXml(invoice, InvoiceXmlProfile.ZugferdEn16931);

            EmailInvoiceContext context = EmailInvoiceContext.FromInvoiceXml(xml, "Rechnung.pdf");
            Assert.Equal("RE-2026-100", context.InvoiceNumber);
            Assert.Equal(new DateTime(2026, 8, 12), context.InvoiceDate);
            Assert.Equal(new DateTime(2026, 9, 11), context.DueDate);
            Assert.Equal("Musterwerk Digital GmbH", context.SellerName);
            Assert.Equal("Beispielhandel Nord GmbH", context.BuyerName);
            Assert.Equal("buchhaltung@beispielhandel.example", context.RecipientEmail);
            Assert.Equal("04011000-12345-67", context.BuyerReference);
            Assert.Equal("EUR", context.Currency);
            // The amount is a German-formatted string with two decimals, so 1234.5 reads
            // "1.234,50".
            Assert.Equal(invoice.DuePayable.ToString("N2", CultureInfo.GetCultureInfo("de-DE")), context.Amount);

            XElement root = XDocument.Parse(xml).Root;
            Assert.Equal(Rsm + "CrossIndustryInvoice", root.Name);
            XElement settlement = root.Descendants(Ram + "ApplicableHeaderTradeSettlement").Single();
            XElement sums = settlement.Element(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation");
            // Comparing with the invoice's own totals only holds if InvoiceData already rounds
            // them to the cent; otherwise the 100.005 prepaid amount would leave a third decimal
            // in the due amount.
            Assert.Equal(invoice.LineTotal, Amount(sums, "LineTotalAmount"));
            // 10.005 is stated as 10.01, so halves round away from zero; rounding to even would
            // give 10.00.
            Assert.Equal(10.01m, Amount(sums, "AllowanceTotalAmount"));
            Assert.Equal(invoice.TaxBasisTotal, Amount(sums, "TaxBasisTotalAmount"));
            Assert.Equal(invoice.TaxTotal, Amount(sums, "TaxTotalAmount"));
            Assert.Equal(invoice.GrandTotal, Amount(sums, "GrandTotalAmount"));
            Assert.Equal(invoice.DuePayable, Amount(sums, "DuePayableAmount"));

            // The parts add up to the totals, as the validators check them (BR-CO-13, BR-CO-16).
            Assert.Equal(Amount(sums, "LineTotalAmount") - Amount(sums, "AllowanceTotalAmount") + Amount(sums, "ChargeTotalAmount"), Amount(sums, "TaxBasisTotalAmount"));
            Assert.Equal(Amount(sums, "GrandTotalAmount") - Amount(sums, "TotalPrepaidAmount"), Amount(sums, "DuePayableAmount"));
            // The line-level LineTotalAmount elements, leaving out the one in the header
            // summation, must add up to the invoice line total.
            Assert.Equal(invoice.LineTotal, Sum(root.Descendants(Ram + "LineTotalAmount").Where(item => item.Parent != sums)));
            List<XElement> taxes = settlement.Elements(Ram + "ApplicableTradeTax").ToList();
            // Tax groups appear in the order 19 then 7, the same order GetTaxGroups returns, which
            // the next assertion compares element by element.
            Assert.Equal(new[] { "19", "7" }, taxes.Select(tax => tax.Element(Ram + "RateApplicablePercent").Value));
            Assert.Equal(invoice.GetTaxGroups().Select(group => group.Basis), taxes.Select(tax => Amount(tax, "BasisAmount")));
            Assert.Equal(invoice.TaxBasisTotal, Sum(taxes.Select(tax => tax.Element(Ram + "BasisAmount"))));
            Assert.Equal(invoice.TaxTotal, Sum(taxes.Select(tax => tax.Element(Ram + "CalculatedAmount"))));
            List<XElement> adjustments = settlement.Elements(Ram + "SpecifiedTradeAllowanceCharge").ToList();
            // Value reads all text below ChargeIndicator, so the comparison works whether the flag
            // is written directly or inside a child element; false marks allowances and true marks
            // charges.
            Assert.Equal(Amount(sums, "AllowanceTotalAmount"), Sum(adjustments.Where(item => item.Element(Ram + "ChargeIndicator").Value == "false").Select(item => item.Element(Ram + "ActualAmount"))));
            Assert.Equal(Amount(sums, "ChargeTotalAmount"), Sum(adjustments.Where(item => item.Element(Ram + "ChargeIndicator").Value == "true").Select(item => item.Element(Ram + "ActualAmount"))));
            // With an IBAN the payment means code is 58, SEPA credit transfer; the credit-note
            // test clears the IBAN and expects 1.
            Assert.Equal("58", settlement.Element(Ram + "SpecifiedTradeSettlementPaymentMeans").Element(Ram + "TypeCode").Value);
        }

        [Fact]
        public void ProfilesDifferInTheGuideline()
        {
            InvoiceData invoice = SampleInvoices.Complete();

            // The same invoice is written under both profiles, so only the document context can
            // differ.
            XElement zugferd = XDocument.Parse(CiiInvoiceWriter.CreateXml(invoice, InvoiceXmlProfile.ZugferdEn16931)).Root.Element(Rsm + "ExchangedDocumentContext");
            XElement xrechnung = XDocument.Parse(CiiInvoiceWriter.CreateXml(invoice, InvoiceXmlProfile.XRechnung)).Root.Element(Rsm + "ExchangedDocumentContext");

            Assert.Equal("urn:cen.eu:en16931:2017", zugferd.Element(Ram + "GuidelineSpecifiedDocumentContextParameter").Value);
            Assert.Null(zugferd.Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter"));
            Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", xrechnung.Element(Ram + "GuidelineSpecifiedDocumentContextParameter").Value);
            // Only XRechnung carries the business process, and it is taken from the invoice.
            Assert.Equal(invoice.BusinessProcessType, xrechnung.Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter").Value);
        }

        [Fact]
        public void CreditNoteNamesItsInvoiceAndExemptGroupCarriesTheReason()
        {
            InvoiceData invoice = SampleInvoices.Complete();
            // The sample becomes a credit note against an earlier invoice, its second line is made
            // tax-exempt and the IBAN is cleared, so one run covers the type code, the
            // preceding-invoice reference, the exemption reason and payment without an account.
            invoice.DocumentKind = "creditnote";
            invoice.PreviousInvoiceNumber = "RE-2026-090";
            invoice.PreviousInvoiceDate = new DateTime(2026, 7, 1);
            invoice.Lines[1].TaxCategory = "E";
            invoice.Lines[1].TaxRate = 0m;
            invoice.ExemptionReason = "Steuerfrei nach § 4 Nr. 21 UStG";
            invoice.PaymentIban = "";

            XElement root = XDocument.Parse(CiiInvoiceWriter.CreateXml(invoice, InvoiceXmlProfile.ZugferdEn16931)).Root;

            // 381 is the credit-note type code.
            Assert.Equal("381", root.Element(Rsm + "ExchangedDocument").Element(Ram + "TypeCode").Value);
            XElement settlement = root.Descendants(Ram + "ApplicableHeaderTradeSettlement").Single();
            XElement preceding = settlement.Element(Ram + "InvoiceReferencedDocument");
            Assert.Equal("RE-2026-090", preceding.Element(Ram + "IssuerAssignedID").Value);
            // The date is written as yyyyMMdd in a single child element, so 1 July 2026 becomes
            // 20260701.
            Assert.Equal("20260701", preceding.Element(Ram + "FormattedIssueDateTime").Elements().Single().Value);
            // That child sits in the qualified data type namespace, not the unqualified one.
            Assert.Equal("urn:un:unece:uncefact:data:standard:QualifiedDataType:100", preceding.Element(Ram + "FormattedIssueDateTime").Elements().Single().Name.NamespaceName);
            // ToDictionary throws on a repeated category code, so each category must form exactly
            // one tax group.
            Dictionary<string, XElement> taxes = settlement.Elements(Ram + "ApplicableTradeTax").ToDictionary(tax => tax.Element(Ram + "CategoryCode").Value);
            Assert.Equal("Steuerfrei nach § 4 Nr. 21 UStG", taxes["E"].Element(Ram + "ExemptionReason").Value);
            // The reason belongs only to the exempt group.
            Assert.Null(taxes["S"].Element(Ram + "ExemptionReason"));
            Assert.Equal("1", settlement.Element(Ram + "SpecifiedTradeSettlementPaymentMeans").Element(Ram + "TypeCode").Value);
        }

        /// <summary>
        /// Parses a child amount with the invariant culture, because the XML uses a point as
        /// decimal separator whatever the machine's culture.
        /// </summary>
        private static decimal Amount(XElement parent, string name)
        {
            return decimal.Parse(parent.Element(Ram + name).Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds up the given amount elements; an empty sequence gives 0.
        /// </summary>
        private static decimal Sum(IEnumerable<XElement> amounts)
        {
            return amounts.Sum(item => decimal.Parse(item.Value, CultureInfo.InvariantCulture));
        }
    }
}
