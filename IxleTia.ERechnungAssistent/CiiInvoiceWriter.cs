/*
 * Builds a UN/CEFACT CII invoice as an XML string from InvoiceData in a single pass. CreateXml
 * assembles the document context, the document header and the trade transaction, and fills the
 * transaction with one LineItem per line followed by Agreement, Delivery and Settlement in that
 * fixed order. Party, Tax, AllowanceCharge and Date build structures that repeat, and the small
 * formatters turn decimals and strings into invariant-culture text, so the output does not depend
 * on the machine's locale. No state is kept between calls, and the profile only switches the
 * guideline ID and whether the business process ID is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Writes an invoice as UN/CEFACT Cross Industry Invoice (D16B), the syntax of ZUGFeRD EN 16931
    /// and of XRechnung in its CII form. Elements follow the order of the CII schema, and every
    /// amount is taken from InvoiceData, so the XML sums equal the ones shown to the user.
    /// </summary>
    internal static class CiiInvoiceWriter
    {
        /// <summary>
        /// CreateXml writes one of these two values as the guideline ID (BT-24), chosen by the
        /// profile; the XRechnung value is the EN 16931 value with a compliance suffix appended.
        /// </summary>
        public const string ZugferdGuideline = "urn:cen.eu:en16931:2017";
        public const string XRechnungGuideline = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";

        /// <summary>
        /// rsm holds the root and its three top-level children, and ram holds every business
        /// element; udt is used for the document's own dates and the charge indicator, while qdt is
        /// used only for the preceding invoice date.
        /// </summary>
        private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
        private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

        /// <summary>
        /// Returns the XML text with its declaration, encoded as UTF-8 when saved as UTF-8.
        /// </summary>
        public static string CreateXml(InvoiceData invoice, InvoiceXmlProfile profile)
        {
            bool xrechnung = profile == InvoiceXmlProfile.XRechnung;

            // The context must be the root's first child, and the business process parameter is
            // added before the guideline parameter so that the schema order holds.
            var context = new XElement(Rsm + "ExchangedDocumentContext");
            // BT-23 is written for XRechnung only.
            if (xrechnung && !string.IsNullOrWhiteSpace(invoice.BusinessProcessType))
                context.Add(new XElement(Ram + "BusinessProcessSpecifiedDocumentContextParameter", new XElement(Ram + "ID", invoice.BusinessProcessType.Trim())));
            context.Add(new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", new XElement(Ram + "ID", xrechnung ? XRechnungGuideline : ZugferdGuideline)));

            // TypeCode 380 marks a normal invoice and 381 a credit note; the same amounts are
            // written in either case.
            var document = new XElement(Rsm + "ExchangedDocument",
                new XElement(Ram + "ID", Text(invoice.InvoiceNumber)),
                new XElement(Ram + "TypeCode", invoice.IsCreditNote ? "381" : "380"),
                new XElement(Ram + "IssueDateTime", Date(Udt, invoice.InvoiceDate)));
            // A note that is null or whitespace only is left out entirely, and a note that is
            // written is trimmed first.
            if (!string.IsNullOrWhiteSpace(invoice.Note))
                document.Add(new XElement(Ram + "IncludedNote", new XElement(Ram + "Content", invoice.Note.Trim())));

            // Line items must come before the header agreement, delivery and settlement, so
            // reordering these Add calls would give XML that breaks the schema sequence.
            var transaction = new XElement(Rsm + "SupplyChainTradeTransaction");
            foreach (InvoiceLine line in invoice.Lines) transaction.Add(LineItem(line));
            transaction.Add(Agreement(invoice));
            transaction.Add(Delivery(invoice));
            transaction.Add(Settlement(invoice));

            // Declaring the four prefixes once on the root lets every descendant reuse rsm, qdt,
            // ram and udt instead of carrying its own namespace declarations.
            var root = new XElement(Rsm + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "qdt", Qdt.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "ram", Ram.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "udt", Udt.NamespaceName),
                context, document, transaction);

            // UTF8Encoding(false) suppresses the byte order mark, so the decoded string begins
            // directly with the declaration, and that declaration names UTF-8 because the writer
            // encodes into bytes rather than into a string.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                // The writer is disposed before ToArray is called so that its buffered output is
                // flushed into the stream; reading the stream earlier could return truncated XML.
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                    new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(writer);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Null or blank ID, description or unit code still produce their elements, but with empty
        /// text, because Text maps null to an empty string.
        /// </summary>
        private static XElement LineItem(InvoiceLine line)
        {
            var product = new XElement(Ram + "SpecifiedTradeProduct");
            if (!string.IsNullOrWhiteSpace(line.ProductId)) product.Add(new XElement(Ram + "SellerAssignedID", line.ProductId.Trim()));
            product.Add(new XElement(Ram + "Name", Text(line.Description)));
            // The price keeps up to four decimals, while the line total goes through Money and is
            // cut to two, so a unit price of 1.23456 is written as "1.2346" and a line total of 5
            // as "5.00".
            return new XElement(Ram + "IncludedSupplyChainTradeLineItem",
                new XElement(Ram + "AssociatedDocumentLineDocument", new XElement(Ram + "LineID", Text(line.Id))),
                product,
                new XElement(Ram + "SpecifiedLineTradeAgreement",
                    new XElement(Ram + "NetPriceProductTradePrice", new XElement(Ram + "ChargeAmount", Price(line.UnitPrice)))),
                new XElement(Ram + "SpecifiedLineTradeDelivery",
                    new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", Text(line.UnitCode)), Quantity(line.Quantity))),
                new XElement(Ram + "SpecifiedLineTradeSettlement",
                    Tax(Ram + "ApplicableTradeTax", line.TaxCategory, line.TaxRate),
                    new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation", new XElement(Ram + "LineTotalAmount", Money(line.NetAmount)))));
        }

        /// <summary>
        /// Children are added in the schema sequence: buyer reference, seller, buyer, then order
        /// reference; a change to this order would break the CII structure.
        /// </summary>
        private static XElement Agreement(InvoiceData invoice)
        {
            var agreement = new XElement(Ram + "ApplicableHeaderTradeAgreement");
            if (!string.IsNullOrWhiteSpace(invoice.BuyerReference)) agreement.Add(new XElement(Ram + "BuyerReference", invoice.BuyerReference.Trim()));
            agreement.Add(Party(Ram + "SellerTradeParty", invoice.Seller, true));
            agreement.Add(Party(Ram + "BuyerTradeParty", invoice.Buyer, false));
            if (!string.IsNullOrWhiteSpace(invoice.PurchaseOrderReference))
                agreement.Add(new XElement(Ram + "BuyerOrderReferencedDocument", new XElement(Ram + "IssuerAssignedID", invoice.PurchaseOrderReference.Trim())));
            return agreement;
        }

        /// <summary>
        /// The seller flag gates the contact block and the tax number, so a buyer gets only name,
        /// address, e-mail URI and VAT ID.
        /// </summary>
        private static XElement Party(XName name, InvoiceParty party, bool seller)
        {
            var element = new XElement(name, new XElement(Ram + "Name", Text(party.Name)));
            // The seller's contact (BG-6) carries name, telephone and e-mail (BR-DE-5 to BR-DE-7).
            if (seller && (!string.IsNullOrWhiteSpace(party.ContactName) || !string.IsNullOrWhiteSpace(party.Phone) || !string.IsNullOrWhiteSpace(party.Email)))
            {
                var contact = new XElement(Ram + "DefinedTradeContact");
                if (!string.IsNullOrWhiteSpace(party.ContactName)) contact.Add(new XElement(Ram + "PersonName", party.ContactName.Trim()));
                if (!string.IsNullOrWhiteSpace(party.Phone))
                    contact.Add(new XElement(Ram + "TelephoneUniversalCommunication", new XElement(Ram + "CompleteNumber", party.Phone.Trim())));
                if (!string.IsNullOrWhiteSpace(party.Email))
                    contact.Add(new XElement(Ram + "EmailURIUniversalCommunication", new XElement(Ram + "URIID", party.Email.Trim())));
                element.Add(contact);
            }

            // The address is always written, and CountryID is always present even when empty; a
            // blank postcode, street or city is omitted rather than written empty, and the child
            // order follows the schema.
            var address = new XElement(Ram + "PostalTradeAddress");
            if (!string.IsNullOrWhiteSpace(party.Postcode)) address.Add(new XElement(Ram + "PostcodeCode", party.Postcode.Trim()));
            if (!string.IsNullOrWhiteSpace(party.Street)) address.Add(new XElement(Ram + "LineOne", party.Street.Trim()));
            if (!string.IsNullOrWhiteSpace(party.City)) address.Add(new XElement(Ram + "CityName", party.City.Trim()));
            address.Add(new XElement(Ram + "CountryID", Text(party.CountryCode)));
            element.Add(address);

            // The e-mail is also the party's electronic address (BT-34, BT-49).
            if (!string.IsNullOrWhiteSpace(party.Email))
                element.Add(new XElement(Ram + "URIUniversalCommunication", new XElement(Ram + "URIID", new XAttribute("schemeID", "EM"), party.Email.Trim())));
            // VA marks a VAT identifier and FC the seller's tax number; a seller with both gets
            // two SpecifiedTaxRegistration elements, VAT first.
            if (!string.IsNullOrWhiteSpace(party.VatId))
                element.Add(new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "VA"), party.VatId.Trim())));
            if (seller && !string.IsNullOrWhiteSpace(party.TaxNumber))
                element.Add(new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", "FC"), party.TaxNumber.Trim())));
            return element;
        }

        private static XElement Delivery(InvoiceData invoice)
        {
            // The element is required even without a delivery date.
            var delivery = new XElement(Ram + "ApplicableHeaderTradeDelivery");
            if (invoice.DeliveryDate.HasValue)
                delivery.Add(new XElement(Ram + "ActualDeliverySupplyChainEvent", new XElement(Ram + "OccurrenceDateTime", Date(Udt, invoice.DeliveryDate.Value))));
            return delivery;
        }

        private static XElement Settlement(InvoiceData invoice)
        {
            // Computed once so that InvoiceCurrencyCode and the currencyID on TaxTotalAmount carry
            // exactly the same trimmed value, or both carry an empty one.
            string currency = Text(invoice.Currency);
            var settlement = new XElement(Ram + "ApplicableHeaderTradeSettlement");
            if (!string.IsNullOrWhiteSpace(invoice.PaymentReference)) settlement.Add(new XElement(Ram + "PaymentReference", invoice.PaymentReference.Trim()));
            settlement.Add(new XElement(Ram + "InvoiceCurrencyCode", currency));

            // 58 is a SEPA credit transfer; without an IBAN the means stays "not defined" (1).
            var means = new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans");
            if (string.IsNullOrWhiteSpace(invoice.PaymentIban))
            {
                means.Add(new XElement(Ram + "TypeCode", "1"));
            }
            else
            {
                means.Add(new XElement(Ram + "TypeCode", "58"));
                // Only leading and trailing whitespace is removed from the IBAN; spaces inside it
                // are kept as entered.
                var account = new XElement(Ram + "PayeePartyCreditorFinancialAccount", new XElement(Ram + "IBANID", invoice.PaymentIban.Trim()));
                if (!string.IsNullOrWhiteSpace(invoice.PaymentAccountName)) account.Add(new XElement(Ram + "AccountName", invoice.PaymentAccountName.Trim()));
                means.Add(account);
                if (!string.IsNullOrWhiteSpace(invoice.PaymentBic))
                    means.Add(new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution", new XElement(Ram + "BICID", invoice.PaymentBic.Trim())));
            }
            settlement.Add(means);

            // The same group list feeds the tax breakdown and the allowance and charge elements
            // below, so both come from a single GetTaxGroups call.
            List<TaxGroup> groups = invoice.GetTaxGroups();
            foreach (TaxGroup group in groups)
            {
                var tax = new XElement(Ram + "ApplicableTradeTax",
                    new XElement(Ram + "CalculatedAmount", Money(group.Tax)),
                    new XElement(Ram + "TypeCode", "VAT"));
                // The exemption reason is one invoice-wide text, attached only to groups whose
                // normalised category is in InvoiceValidator.ExemptCategories; it sits between
                // TypeCode and BasisAmount to keep the schema order.
                if (InvoiceValidator.ExemptCategories.Contains(Category(group.Category)) && !string.IsNullOrWhiteSpace(invoice.ExemptionReason))
                    tax.Add(new XElement(Ram + "ExemptionReason", invoice.ExemptionReason.Trim()));
                tax.Add(new XElement(Ram + "BasisAmount", Money(group.Basis)));
                tax.Add(new XElement(Ram + "CategoryCode", Category(group.Category)));
                // "Not subject to VAT" carries no rate (BR-O-05 and its kin).
                if (Category(group.Category) != "O") tax.Add(new XElement(Ram + "RateApplicablePercent", Rate(group.Rate)));
                settlement.Add(tax);
            }

            // The period is written when at least one bound is set, and each bound is added only
            // if it has a value, so an open-ended period carries a single date.
            if (invoice.BillingPeriodStart.HasValue || invoice.BillingPeriodEnd.HasValue)
            {
                var period = new XElement(Ram + "BillingSpecifiedPeriod");
                if (invoice.BillingPeriodStart.HasValue) period.Add(new XElement(Ram + "StartDateTime", Date(Udt, invoice.BillingPeriodStart.Value)));
                if (invoice.BillingPeriodEnd.HasValue) period.Add(new XElement(Ram + "EndDateTime", Date(Udt, invoice.BillingPeriodEnd.Value)));
                settlement.Add(period);
            }

            // The document allowance and charge are written per tax group, in the shares that
            // GetTaxGroups gave them, so each group's basis adds up.
            foreach (TaxGroup group in groups.Where(item => item.Allowance != 0m))
                settlement.Add(AllowanceCharge(false, group.Allowance, "Nachlass", group));
            foreach (TaxGroup group in groups.Where(item => item.Charge != 0m))
                settlement.Add(AllowanceCharge(true, group.Charge, "Zuschlag", group));

            if (invoice.DueDate.HasValue)
                settlement.Add(new XElement(Ram + "SpecifiedTradePaymentTerms", new XElement(Ram + "DueDateDateTime", Date(Udt, invoice.DueDate.Value))));

            // Every amount passes through Money, so zero totals are written as "0.00" and are
            // never left out; only TaxTotalAmount carries a currencyID attribute.
            settlement.Add(new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                new XElement(Ram + "LineTotalAmount", Money(invoice.LineTotal)),
                new XElement(Ram + "ChargeTotalAmount", Money(invoice.DocumentCharge)),
                new XElement(Ram + "AllowanceTotalAmount", Money(invoice.DocumentAllowance)),
                new XElement(Ram + "TaxBasisTotalAmount", Money(invoice.TaxBasisTotal)),
                new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", currency), Money(invoice.TaxTotal)),
                new XElement(Ram + "GrandTotalAmount", Money(invoice.GrandTotal)),
                new XElement(Ram + "TotalPrepaidAmount", Money(invoice.PrepaidAmount)),
                new XElement(Ram + "DuePayableAmount", Money(invoice.DuePayable))));

            // The preceding invoice reference is the last child of settlement, and its date uses
            // the qdt namespace, unlike every other date in the document.
            if (!string.IsNullOrWhiteSpace(invoice.PreviousInvoiceNumber))
            {
                var preceding = new XElement(Ram + "InvoiceReferencedDocument", new XElement(Ram + "IssuerAssignedID", invoice.PreviousInvoiceNumber.Trim()));
                if (invoice.PreviousInvoiceDate.HasValue)
                    preceding.Add(new XElement(Ram + "FormattedIssueDateTime", Date(Qdt, invoice.PreviousInvoiceDate.Value)));
                settlement.Add(preceding);
            }
            return settlement;
        }

        /// <summary>
        /// The indicator is "false" for an allowance and "true" for a charge; the amount is written
        /// unsigned as given, and the nested CategoryTradeTax ties it to one tax group.
        /// </summary>
        private static XElement AllowanceCharge(bool charge, decimal amount, string reason, TaxGroup group)
        {
            return new XElement(Ram + "SpecifiedTradeAllowanceCharge",
                new XElement(Ram + "ChargeIndicator", new XElement(Udt + "Indicator", charge ? "true" : "false")),
                new XElement(Ram + "ActualAmount", Money(amount)),
                new XElement(Ram + "Reason", reason),
                Tax(Ram + "CategoryTradeTax", group.Category, group.Rate));
        }

        /// <summary>
        /// Shared by line items and by allowance and charge elements. The category is normalised,
        /// so " s" and "S" both give S, and category O gets no rate, which matches the header
        /// breakdown built in Settlement.
        /// </summary>
        private static XElement Tax(XName name, string category, decimal rate)
        {
            string code = Category(category);
            var tax = new XElement(name, new XElement(Ram + "TypeCode", "VAT"), new XElement(Ram + "CategoryCode", code));
            if (code != "O") tax.Add(new XElement(Ram + "RateApplicablePercent", Rate(rate)));
            return tax;
        }

        /// <summary>Format 102 is yyyyMMdd; udt for the document's own dates, qdt for BT-26.</summary>
        private static XElement Date(XNamespace type, DateTime value)
        {
            // Only the date part is written; any time of day in the value is dropped by the
            // yyyyMMdd pattern.
            return new XElement(type + "DateTimeString", new XAttribute("format", "102"), value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }

        private static string Category(string value)
        {
            // Null becomes an empty string, so comparisons with "O" and lookups in
            // ExemptCategories never see null or mixed case.
            return (value ?? "").Trim().ToUpperInvariant();
        }

        private static string Money(decimal value)
        {
            // Rounds through InvoiceData.RoundMoney before formatting, and "0.00" then pads to two
            // places, so 7 becomes "7.00".
            return InvoiceData.RoundMoney(value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Price(decimal value)
        {
            // Keeps at least two and at most four decimals, without rounding beforehand: 1.5 gives
            // "1.50" and 0.123456 gives "0.1235".
            return value.ToString("0.00##", CultureInfo.InvariantCulture);
        }

        private static string Quantity(decimal value)
        {
            // Trailing zeros are dropped and up to four decimals are kept, so 3 gives "3" and 2.5
            // gives "2.5".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string Rate(decimal value)
        {
            // A whole rate has no decimals, so 19 gives "19" and 7.5 gives "7.5"; at most two
            // decimals are written.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Text(string value)
        {
            // Maps null to an empty string, so required elements are still emitted, just empty,
            // and never throw on missing data.
            return (value ?? "").Trim();
        }
    }
}
