/*
 * Reads invoice dates and decimal amounts from an Excel workbook through late-bound (dynamic) COM
 * calls. Each mapped field supplies either a constant text, which wins when not blank, or a cell
 * address that ReadCellValue resolves against a sheet. The raw value then goes through
 * TextConversion. Fields without a value, and values that fail conversion, come back as null.
 */
using System;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private DateTime ReadRequiredDate(dynamic workbook, MappingConfig config, string key)
        {
            DateTime? value = ReadOptionalDate(workbook, config, key);
            // A missing or unparsable date becomes DateTime.MinValue rather than raising an error.
            return value ?? DateTime.MinValue;
        }

        private DateTime? ReadOptionalDate(dynamic workbook, MappingConfig config, string key)
        {
            FieldMapping field = config.Get(key);
            if (!field.HasValue) return null;

            object raw = string.IsNullOrWhiteSpace(field.Constant)
                ? ReadCellValue(workbook, config.SheetName, field.Address, false)
                : field.Constant;

            DateTime date;
            return TextConversion.TryDate(raw, out date) ? date : (DateTime?)null;
        }

        private decimal? ReadOptionalDecimal(dynamic workbook, MappingConfig config, string key)
        {
            FieldMapping field = config.Get(key);
            if (!field.HasValue) return null;

            object raw = string.IsNullOrWhiteSpace(field.Constant)
                ? ReadCellValue(workbook, config.SheetName, field.Address, false)
                : field.Constant;

            decimal number;
            return TextConversion.TryDecimal(raw, out number) ? number : (decimal?)null;
        }

        private static object ReadCellValue(dynamic workbook, string defaultSheetName, string address, bool useText)
        {
            if (string.IsNullOrWhiteSpace(address)) return null;

            string sheetName = defaultSheetName;
            string cell = address.Trim();
            int separator = cell.LastIndexOf('!');
            if (separator >= 0)
            {
                // For "'Q1 ''24'!B3" the sheet becomes "Q1 '24" and the cell "B3"; LastIndexOf
                // lets a sheet name itself contain "!".
                sheetName = cell.Substring(0, separator).Trim().Trim('\'').Replace("''", "'");
                cell = cell.Substring(separator + 1);
            }

            dynamic sheet = GetSheet(workbook, sheetName);
            dynamic range = sheet.Range[cell];
            // A merged range is reduced to its top-left cell, where Excel keeps the merged value.
            if (range.MergeCells) range = range.MergeArea.Cells[1, 1];
            // Value2 gives the raw value, for example dates as serial numbers, while Text gives
            // the displayed string.
            return useText ? range.Text : range.Value2;
        }

        private static dynamic GetSheet(dynamic workbook, string name)
        {
            // A blank name, whether from the config or the address, reads from whichever sheet is
            // currently active.
            if (string.IsNullOrWhiteSpace(name)) return workbook.ActiveSheet;
            try { return workbook.Worksheets[name]; }
            catch { throw new InvalidOperationException("Das Tabellenblatt '" + name + "' wurde nicht gefunden."); }
        }

        private dynamic RequireWorkbook()
        {
            dynamic workbook = ActiveWorkbook;
            if (workbook == null) throw new InvalidOperationException("Bitte öffnen oder aktivieren Sie zuerst eine Rechnung in Excel.");
            return workbook;
        }
    }
}
