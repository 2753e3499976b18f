/*
 * Helpers that bind mapping entries to worksheet cells and write values into them.
 * QualifiedAddress prefixes a bare address with the configured sheet in quoted form, and
 * WriteQualifiedValue splits that form back into sheet and range before writing. The last two
 * methods mark the five buyer address fields as required and supply their captions.
 */
using System;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private static void SetMappedCell(MappingConfig config, string key, dynamic sheet, int row, int column)
        {
            dynamic cell = sheet.Cells[row, column];
            // Both flags false give the relative form, e.g. "B3" rather than "$B$3".
            config.Get(key).Address = Convert.ToString(cell.Address[false, false], System.Globalization.CultureInfo.InvariantCulture);
            config.Get(key).Constant = "";
        }

        private static string QualifiedAddress(MappingConfig config, string address)
        {
            string raw = (address ?? "").Trim();
            if (raw.IndexOf('!') >= 0) return raw;
            // Quotes inside the name are doubled, so sheet O'Neil with A1 gives 'O''Neil'!A1.
            return "'" + (config.SheetName ?? "").Replace("'", "''") + "'!" + raw;
        }

        private static void WriteQualifiedValue(dynamic workbook, string qualifiedAddress, object value)
        {
            // The last '!' is used, so a '!' inside a sheet name stays part of the name.
            int bang = qualifiedAddress.LastIndexOf('!');
            string sheetName = qualifiedAddress.Substring(0, bang).Trim().Trim('\'').Replace("''", "'");
            string rangeName = qualifiedAddress.Substring(bang + 1);
            dynamic sheet = GetSheet(workbook, sheetName);
            sheet.Range[rangeName].Value2 = value;
        }

        private static bool IsRequiredCustomerField(string key)
        {
            return key == "BuyerName" || key == "BuyerStreet" || key == "BuyerPostcode" || key == "BuyerCity" || key == "BuyerCountry";
        }

        private static string CustomerFieldCaption(string key)
        {
            if (key == "BuyerName") return "Kundenname";
            if (key == "BuyerStreet") return "Straße/Hausnummer";
            if (key == "BuyerPostcode") return "PLZ";
            if (key == "BuyerCity") return "Ort";
            // Keys without a caption fall back to the key itself.
            return key == "BuyerCountry" ? "Land" : key;
        }
    }
}
