/*
 * Builds one InvoiceData from an open workbook, reading each named field through the mapping
 * config and normalising identifiers, dates and amounts along the way. Header fields are read
 * first, in a fixed sequence, from the workbook obtained once at the start. The line items are
 * read last, from the configured sheet, into the same invoice object. All reading is delegated to
 * helpers in other parts of this class.
 */
using System;
using System.Text.RegularExpressions;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public InvoiceData ReadInvoice(MappingConfig config)
        {
            // Fetched once and passed to every reader below, so all fields come from the same
            // workbook.
            dynamic workbook = RequireWorkbook();
            // DocumentKind falls back to "invoice" only when null, so an empty string is kept.
            // Currency is trimmed and upper-cased, so " eur " becomes "EUR", and a blank value
            // becomes "EUR".
            var invoice = new InvoiceData
            {
                DocumentKind = config.DocumentKind ?? "invoice",
                Currency = string.IsNullOrWhiteSpace(config.Currency) ? "EUR" : config.Currency.Trim().ToUpperInvariant()
            };

            invoice.Seller.Name = ReadText(workbook, config, "SellerName");
            invoice.Seller.Street = ReadText(workbook, config, "SellerStreet");
            invoice.Seller.Postcode = ReadText(workbook, config, "SellerPostcode");
            invoice.Seller.City = ReadText(workbook, config, "SellerCity");
            invoice.Seller.CountryCode = TextConversion.CountryCode(ReadText(workbook, config, "SellerCountry"));
            // Upper-cases the VAT id and then removes every character outside A-Z and 0-9, so "de
            // 123.456.789" becomes "DE123456789".
            invoice.Seller.VatId = Regex.Replace(ReadText(workbook, config, "SellerVatId").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.Seller.TaxNumber = ReadText(workbook, config, "SellerTaxNumber");
            invoice.Seller.Email = ReadText(workbook, config, "SellerEmail");
            invoice.Seller.Phone = ReadText(workbook, config, "SellerPhone");
            invoice.Seller.ContactName = ReadText(workbook, config, "SellerContactName");
            // A blank contact name falls back to the seller name.
            if (string.IsNullOrWhiteSpace(invoice.Seller.ContactName))
            {
                invoice.Seller.ContactName = invoice.Seller.Name;
            }

            invoice.Buyer.Name = ReadText(workbook, config, "BuyerName");
            invoice.Buyer.Street = ReadText(workbook, config, "BuyerStreet");
            invoice.Buyer.Postcode = ReadText(workbook, config, "BuyerPostcode");
            invoice.Buyer.City = ReadText(workbook, config, "BuyerCity");
            invoice.Buyer.CountryCode = TextConversion.CountryCode(ReadText(workbook, config, "BuyerCountry"));
            // Normalised the same way as the seller VAT id.
            invoice.Buyer.VatId = Regex.Replace(ReadText(workbook, config, "BuyerVatId").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.Buyer.Email = ReadText(workbook, config, "BuyerEmail");

            invoice.InvoiceNumber = ReadText(workbook, config, "InvoiceNumber");
            // The invoice date is the only date read through the required-date reader; every other
            // date uses the optional reader.
            invoice.InvoiceDate = ReadRequiredDate(workbook, config, "InvoiceDate");
            invoice.DeliveryDate = ReadOptionalDate(workbook, config, "DeliveryDate");
            invoice.DueDate = ReadOptionalDate(workbook, config, "DueDate");
            invoice.BillingPeriodStart = ReadOptionalDate(workbook, config, "BillingPeriodStart");
            invoice.BillingPeriodEnd = ReadOptionalDate(workbook, config, "BillingPeriodEnd");
            invoice.BuyerReference = ReadText(workbook, config, "BuyerReference");
            string businessProcessType = ReadText(workbook, config, "BusinessProcessType");
            // The value is assigned only when it is non-blank, so otherwise whatever value
            // InvoiceData already holds is kept.
            if (!string.IsNullOrWhiteSpace(businessProcessType))
            {
                invoice.BusinessProcessType = businessProcessType.Trim();
            }
            invoice.PurchaseOrderReference = ReadText(workbook, config, "PurchaseOrderReference");
            invoice.PreviousInvoiceNumber = ReadText(workbook, config, "PreviousInvoiceNumber");
            invoice.PreviousInvoiceDate = ReadOptionalDate(workbook, config, "PreviousInvoiceDate");
            // IBAN and BIC lose their spaces and punctuation and are upper-cased, so "de12 3456"
            // becomes "DE123456".
            invoice.PaymentIban = Regex.Replace(ReadText(workbook, config, "PaymentIban").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.PaymentBic = Regex.Replace(ReadText(workbook, config, "PaymentBic").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.PaymentAccountName = ReadText(workbook, config, "PaymentAccountName");
            invoice.PaymentReference = ReadText(workbook, config, "PaymentReference");
            invoice.Note = ReadText(workbook, config, "Note");
            invoice.ExemptionReason = ReadText(workbook, config, "ExemptionReason");
            // A missing allowance, charge or prepaid amount becomes 0. The workbook totals below
            // stay null instead, so a missing total can be told apart from zero.
            invoice.DocumentAllowance = ReadOptionalDecimal(workbook, config, "DocumentAllowance") ?? 0m;
            invoice.DocumentCharge = ReadOptionalDecimal(workbook, config, "DocumentCharge") ?? 0m;
            invoice.PrepaidAmount = ReadOptionalDecimal(workbook, config, "PrepaidAmount") ?? 0m;
            invoice.WorkbookNetTotal = ReadOptionalDecimal(workbook, config, "WorkbookNetTotal");
            invoice.WorkbookTaxTotal = ReadOptionalDecimal(workbook, config, "WorkbookTaxTotal");
            invoice.WorkbookGrandTotal = ReadOptionalDecimal(workbook, config, "WorkbookGrandTotal");

            // Lines are read after the header fields and added to the same invoice.
            ReadLines(GetSheet(workbook, config.SheetName), config, invoice);

            return invoice;
        }

    }
}
