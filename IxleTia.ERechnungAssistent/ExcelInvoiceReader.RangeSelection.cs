/*
 * Asks the user to pick a cell range in Excel and turns it into an ExcelRangeSelection with sheet
 * name, quoted address, column letters and row span, then releases the COM range.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public ExcelRangeSelection SelectRange(string prompt)
        {
            RequireWorkbook();

            object reference = null;
            try
            {
                // Type 8 makes Excel return a Range; cancelling returns false, which counts as no
                // selection.
                reference = application.InputBox(prompt, "Excel-Bezug auswählen", Type: 8);
                if (reference == null || reference is bool)
                {
                    return null;
                }

                dynamic range = reference;
                string sheetName = Convert.ToString(range.Worksheet.Name, CultureInfo.CurrentCulture);
                string rangeAddress = Convert.ToString(range.Address[true, true], CultureInfo.InvariantCulture);
                string firstCellAddress = Convert.ToString(range.Cells[1, 1].Address[true, true], CultureInfo.InvariantCulture);
                // "$B$5" yields "B"; without a match the letters stay empty.
                var match = Regex.Match(firstCellAddress, @"\$([A-Z]{1,3})\$");
                // Inner apostrophes are doubled so the quoted sheet name stays valid.
                var selection = new ExcelRangeSelection
                {
                    SheetName = sheetName,
                    QualifiedAddress = "'" + sheetName.Replace("'", "''") + "'!" + rangeAddress,
                    ColumnLetters = match.Success ? match.Groups[1].Value : ""
                };
                selection.FirstRow = Convert.ToInt32(range.Row, CultureInfo.InvariantCulture);
                // The span is inclusive: start row 5 with 3 rows gives 7.
                selection.LastRow = selection.FirstRow + Convert.ToInt32(range.Rows.Count, CultureInfo.InvariantCulture) - 1;
                return selection;
            }
            finally
            {
                // Runs even if reading properties throws; release errors are ignored.
                if (reference != null && Marshal.IsComObject(reference))
                {
                    try { Marshal.FinalReleaseComObject(reference); } catch { }
                }
            }
        }
    }
}
