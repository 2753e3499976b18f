/*
 * Writes customer values into workbook cells named by the mapping config, and records required
 * fields that have no address as missing. Values are first grouped by qualified address, so each
 * cell is written once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private void WriteCustomerMappings(dynamic workbook, MappingConfig config, Dictionary<string, object> values, CustomerExcelTransferResult result)
        {
            // Addresses are compared case-insensitively, so addresses that differ only in letter
            // case count as the same cell.
            var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in values)
            {
                var mapping = config.Get(kvp.Key);
                if (mapping == null || string.IsNullOrWhiteSpace(mapping.Address))
                {
                    if (IsRequiredCustomerField(kvp.Key)) result.MissingFields.Add(CustomerFieldCaption(kvp.Key));
                    continue;
                }
                var fullAddress = QualifiedAddress(config, mapping.Address);
                if (!grouped.TryGetValue(fullAddress, out var keys)) { keys = new List<string>(); grouped[fullAddress] = keys; }
                keys.Add(kvp.Key);
            }
            foreach (var cell in grouped)
            {
                object value;
                // When postcode and city share a cell, they are joined, so "10115" and "Berlin"
                // become "10115 Berlin". Trim drops the space if either one is empty.
                if (cell.Value.Contains("BuyerPostcode") && cell.Value.Contains("BuyerCity"))
                    value = (Convert.ToString(values["BuyerPostcode"], CultureInfo.CurrentCulture) + " " + Convert.ToString(values["BuyerCity"], CultureInfo.CurrentCulture)).Trim();
                else
                    value = values[cell.Value[0]];
                // Otherwise only the first key grouped under this address supplies the value.
                WriteQualifiedValue(workbook, cell.Key, value);
                // The count goes up once per cell written, not once per field.
                result.WrittenFieldCount++;
            }
        }
    }
}
