/*
 * Copies a customer record into the buyer cells of the active workbook and, when payment terms are
 * set, derives a due date from the invoice date. If none of the eight buyer keys has a mapped
 * address, a customer block is created at the active cell before the fields are written. The
 * mapping config is saved at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
		public CustomerExcelTransferResult WriteCustomerToActiveWorkbook(CustomerRecord customer)
		{
			if (customer == null) throw new ArgumentNullException("customer");

			dynamic workbook = RequireWorkbook();
			MappingConfig config = LoadOrDetectConfig();
			CustomerExcelTransferResult result = new CustomerExcelTransferResult();

			string[] buyerKeys = new string[] { "BuyerName", "BuyerStreet", "BuyerPostcode", "BuyerCity", "BuyerCountry", "BuyerVatId", "BuyerEmail", "BuyerReference" };
			// One mapped buyer key is enough to skip block creation.
			bool buyerMappingExists = buyerKeys.Any(key => !string.IsNullOrWhiteSpace(config.Get(key).Address));
			if (!buyerMappingExists)
			{
				CreateCustomerBlockAtActiveCell(config, customer);
				result.CustomerBlockCreated = true;
			}

			Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
			{
				{ "BuyerName", customer.Name },
				{ "BuyerStreet", customer.Street },
				{ "BuyerPostcode", customer.Postcode },
				{ "BuyerCity", customer.City },
				{ "BuyerCountry", customer.CountryCode },
				{ "BuyerVatId", customer.VatId },
				{ "BuyerEmail", customer.Email },
				{ "BuyerReference", customer.BuyerReference }
			};
			WriteCustomerMappings(workbook, config, map, result);

			// Zero or negative terms skip the due date and add no missing-field entry.
			if (customer.PaymentTermsDays > 0)
			{
				FieldMapping dueDateMapping = config.Get("DueDate");
				if (!string.IsNullOrWhiteSpace(dueDateMapping.Address))
				{
					DateTime? invoiceDate = ReadOptionalDate(workbook, config, "InvoiceDate");
					if (invoiceDate.HasValue)
					{
						// The time of day is dropped first, so an invoice date of 10 March with 30
						// days gives 9 April.
						WriteMappedValue(config, "DueDate", invoiceDate.Value.Date.AddDays(customer.PaymentTermsDays));
						result.WrittenFieldCount++;
						result.DueDateWritten = true;
					}
					else
					{
						result.MissingFields.Add("Fälligkeitsdatum (Rechnungsdatum ist noch leer)");
					}
				}
				else
				{
					result.MissingFields.Add("Fälligkeitsdatum");
				}
			}

			SaveConfig(config);
			return result;
		}
    }
}
