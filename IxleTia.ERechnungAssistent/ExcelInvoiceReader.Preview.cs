/*
 * Builds a preview string for one field mapping: a non-blank constant wins over a cell address,
 * the result goes through the mapping's transform, and any read error returns as text starting
 * with "# ".
 */
using System;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public string Preview(FieldMapping mapping, string defaultSheetName)
        {
            if (mapping == null) return "";
            // A constant short-circuits here, so no workbook is opened and the address is ignored.
            if (!string.IsNullOrWhiteSpace(mapping.Constant))
                return TextConversion.ApplyTransform(mapping.Constant, mapping.Transform);
            if (string.IsNullOrWhiteSpace(mapping.Address)) return "";
            try
            {
                dynamic workbook = RequireWorkbook();
                object value = ReadCellValue(workbook, defaultSheetName, mapping.Address, true);
                // The current culture formats numbers and dates, so previews follow the user's
                // locale.
                return TextConversion.ApplyTransform(Convert.ToString(value, CultureInfo.CurrentCulture), mapping.Transform);
            }
            catch (Exception ex) { return "# " + ex.Message; }
        }
    }
}
