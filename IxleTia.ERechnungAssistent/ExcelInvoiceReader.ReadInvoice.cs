using System;
using System.Text.RegularExpressions;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        /// <summary>
        /// Fills one InvoiceData from the mapped cells of the configured sheet: header fields
        /// first, invoice lines last.
        /// </summary>
        public InvoiceData ReadInvoice(MappingConfig config)
        {
            dynamic workbook = RequireWorkbook();
            dynamic sheet = workbook; // the header reads find their sheet in the workbook themselves
            // A blank currency defaults to "EUR"; otherwise it is trimmed and uppercased, so " eur
            // " gives "EUR". DocumentKind defaults only on null, so an empty string is kept.
            var invoice = new InvoiceData
            {
                DocumentKind = config.DocumentKind ?? "invoice",
                Currency = string.IsNullOrWhiteSpace(config.Currency) ? "EUR" : config.Currency.Trim().ToUpperInvariant()
            };

            invoice.Seller.Name = ReadText(sheet, config, "SellerName");
            invoice.Seller.Street = ReadText(sheet, config, "SellerStreet");
            invoice.Seller.Postcode = ReadText(sheet, config, "SellerPostcode");
            invoice.Seller.City = ReadText(sheet, config, "SellerCity");
            invoice.Seller.CountryCode = TextConversion.CountryCode(ReadText(sheet, config, "SellerCountry"));
            // Uppercases, then drops every character outside A-Z and 0-9, so "de 123.456.789"
            // becomes "DE123456789". The buyer VAT ID, IBAN and BIC are cleaned the same way.
            invoice.Seller.VatId = Regex.Replace(ReadText(sheet, config, "SellerVatId").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.Seller.TaxNumber = ReadText(sheet, config, "SellerTaxNumber");
            invoice.Seller.Email = ReadText(sheet, config, "SellerEmail");
            invoice.Seller.Phone = ReadText(sheet, config, "SellerPhone");
            invoice.Seller.ContactName = ReadText(sheet, config, "SellerContactName");
            // A blank contact name falls back to the seller name.
            if (string.IsNullOrWhiteSpace(invoice.Seller.ContactName))
            {
                invoice.Seller.ContactName = invoice.Seller.Name;
            }

            invoice.Buyer.Name = ReadText(sheet, config, "BuyerName");
            invoice.Buyer.Street = ReadText(sheet, config, "BuyerStreet");
            invoice.Buyer.Postcode = ReadText(sheet, config, "BuyerPostcode");
            invoice.Buyer.City = ReadText(sheet, config, "BuyerCity");
            invoice.Buyer.CountryCode = TextConversion.CountryCode(ReadText(sheet, config, "BuyerCountry"));
            invoice.Buyer.VatId = Regex.Replace(ReadText(sheet, config, "BuyerVatId").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.Buyer.Email = ReadText(sheet, config, "BuyerEmail");

            invoice.InvoiceNumber = ReadText(sheet, config, "InvoiceNumber");
            invoice.InvoiceDate = ReadRequiredDate(sheet, config, "InvoiceDate");
            invoice.DeliveryDate = ReadOptionalDate(sheet, config, "DeliveryDate");
            invoice.DueDate = ReadOptionalDate(sheet, config, "DueDate");
            invoice.BillingPeriodStart = ReadOptionalDate(sheet, config, "BillingPeriodStart");
            invoice.BillingPeriodEnd = ReadOptionalDate(sheet, config, "BillingPeriodEnd");
            invoice.BuyerReference = ReadText(sheet, config, "BuyerReference");
            string businessProcessType = ReadText(sheet, config, "BusinessProcessType");
            // Only a non-blank value overwrites the process type; otherwise whatever InvoiceData
            // already holds is kept.
            if (!string.IsNullOrWhiteSpace(businessProcessType))
            {
                invoice.BusinessProcessType = businessProcessType.Trim();
            }
            invoice.PurchaseOrderReference = ReadText(sheet, config, "PurchaseOrderReference");
            invoice.PreviousInvoiceNumber = ReadText(sheet, config, "PreviousInvoiceNumber");
            invoice.PreviousInvoiceDate = ReadOptionalDate(sheet, config, "PreviousInvoiceDate");
            invoice.PaymentIban = Regex.Replace(ReadText(sheet, config, "PaymentIban").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.PaymentBic = Regex.Replace(ReadText(sheet, config, "PaymentBic").ToUpperInvariant(), "[^A-Z0-9]", "");
            invoice.PaymentAccountName = ReadText(sheet, config, "PaymentAccountName");
            invoice.PaymentReference = ReadText(sheet, config, "PaymentReference");
            invoice.Note = ReadText(sheet, config, "Note");
            invoice.ExemptionReason = ReadText(sheet, config, "ExemptionReason");
            invoice.DocumentAllowance = ReadOptionalDecimal(sheet, config, "DocumentAllowance") ?? 0m;
            invoice.DocumentCharge = ReadOptionalDecimal(sheet, config, "DocumentCharge") ?? 0m;
            invoice.PrepaidAmount = ReadOptionalDecimal(sheet, config, "PrepaidAmount") ?? 0m;
            // The stated workbook totals keep a null result, unlike the amounts above where null
            // becomes 0, so an absent total can be told apart from a zero one.
            invoice.WorkbookNetTotal = ReadOptionalDecimal(sheet, config, "WorkbookNetTotal");
            invoice.WorkbookTaxTotal = ReadOptionalDecimal(sheet, config, "WorkbookTaxTotal");
            invoice.WorkbookGrandTotal = ReadOptionalDecimal(sheet, config, "WorkbookGrandTotal");

            ReadLines(GetSheet(workbook, config.SheetName), config, invoice);

            return invoice;
        }

    }
}
