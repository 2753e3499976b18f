/*
 * Reads buyer details from the active Excel workbook through the mapping configuration and turns
 * them into a customer record. The fields are first gathered into a temporary invoice object and
 * then copied over. Along the way the country gets a default, payment terms are derived from the
 * two dates, and a missing name is rejected.
 */
using System;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public CustomerRecord ReadCustomerFromActiveWorkbook()
        {
            dynamic workbook = RequireWorkbook();
            MappingConfig config = LoadOrDetectConfig();

            InvoiceData invoice = new InvoiceData();
            invoice.Buyer.Name = ReadText(workbook, config, "BuyerName");
            invoice.Buyer.Street = ReadText(workbook, config, "BuyerStreet");
            invoice.Buyer.Postcode = ReadText(workbook, config, "BuyerPostcode");
            invoice.Buyer.City = ReadText(workbook, config, "BuyerCity");
            invoice.Buyer.CountryCode = ReadText(workbook, config, "BuyerCountry");
            invoice.Buyer.VatId = ReadText(workbook, config, "BuyerVatId");
            invoice.Buyer.Email = ReadText(workbook, config, "BuyerEmail");
            invoice.BuyerReference = ReadText(workbook, config, "BuyerReference");
            DateTime? invoiceDate = ReadOptionalDate(workbook, config, "InvoiceDate");
            DateTime? dueDate = ReadOptionalDate(workbook, config, "DueDate");
            // A missing invoice date becomes DateTime.MinValue, which the payment-terms check
            // below treats as absent.
            invoice.InvoiceDate = invoiceDate.HasValue ? invoiceDate.GetValueOrDefault() : DateTime.MinValue;
            invoice.DueDate = dueDate;

            CustomerRecord customer = new CustomerRecord();
            customer.Name = invoice.Buyer.Name;
            customer.Street = invoice.Buyer.Street;
            customer.Postcode = invoice.Buyer.Postcode;
            customer.City = invoice.Buyer.City;
            // A blank country falls back to DE; otherwise " at " becomes "AT".
            customer.CountryCode = string.IsNullOrWhiteSpace(invoice.Buyer.CountryCode) ? "DE" : invoice.Buyer.CountryCode.Trim().ToUpperInvariant();
            customer.VatId = invoice.Buyer.VatId;
            customer.Email = invoice.Buyer.Email;
            customer.BuyerReference = invoice.BuyerReference;

            if (invoice.DueDate.HasValue && invoice.InvoiceDate != DateTime.MinValue)
            {
                // Only calendar days count and the time of day is ignored. A due date 14 days
                // after the invoice date gives 14, an earlier due date gives 0, and spans beyond
                // 3650 are capped.
                customer.PaymentTermsDays = Math.Max(0, Math.Min(3650, (invoice.DueDate.Value.Date - invoice.InvoiceDate.Date).Days));
            }

            // A record without a name is never returned, while other blank fields are allowed.
            if (string.IsNullOrWhiteSpace(customer.Name))
            {
                throw new InvalidOperationException("In der aktuellen Excel-Datei wurde kein zugeordneter Kundenname gefunden.");
            }

            return customer;
        }
    }
}
