/*
 * Builds a reference to Excel's active cell as a quoted sheet name plus a relative address,
 * calling RequireWorkbook first.
 */
using System.Globalization;

namespace IxleTia.ERechnungAssistent;

internal sealed partial class ExcelInvoiceReader
{
    public string ActiveCellAddress()
    {
        RequireWorkbook();
        dynamic activeCell = application.ActiveCell;
        dynamic worksheet = activeCell.Worksheet;
        string sheet = System.Convert.ToString(worksheet.Name, CultureInfo.CurrentCulture);
        // Both false arguments drop the dollar signs, giving "B3" rather than "$B$3".
        string address = System.Convert.ToString(activeCell.Address[false, false], CultureInfo.InvariantCulture);
        // Apostrophes are doubled inside the quotes, so sheet Q1's gives 'Q1''s'!B3.
        return $"'{sheet.Replace("'", "''")}'!{address}";
    }
}
