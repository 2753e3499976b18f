/*
 * Asks the user to confirm, then writes the given customer into the active Excel workbook through
 * ExcelInvoiceReader. Afterwards it reports how many fields were written, whether a new customer
 * block was created and which fields were skipped.
 */
using System;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal static class CustomerExcelActions
    {
        internal static bool Insert(IWin32Window owner, object excelApplication, CustomerRecord customer)
        {
            // This throws rather than returning false, so callers must handle a missing or
            // blank-named customer apart from a declined confirmation.
            if (customer == null || String.IsNullOrWhiteSpace(customer.Name)) throw new InvalidOperationException("Bitte wähle zuerst einen Kunden aus.");
            DialogResult confirmation = MessageBox.Show(owner, "Kundendaten von „" + customer.Name + "“ in die aktive Excel-Datei einfügen? Vorhandene zugeordnete Werte werden ersetzt.", "In Excel einfügen", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirmation != DialogResult.Yes) return false;
            CustomerExcelTransferResult result = new ExcelInvoiceReader(excelApplication).WriteCustomerToActiveWorkbook(customer);
            string message = result.WrittenFieldCount + " Kundenfelder wurden eingefügt.";
            string details = result.CustomerBlockCreated ? "\r\nDa noch keine Kundenfelder zugeordnet waren, wurde an der aktiven Zelle ein übersichtlicher Kundenblock angelegt." : "";
            // Skipped field names are joined with commas on one line; an empty list adds nothing
            // to the message.
            if (result.MissingFields.Count > 0) details += "\r\nNicht eingefügt: " + String.Join(", ", result.MissingFields.ToArray()) + ".";
            MessageBox.Show(owner, message + details, "Kundendaten übernommen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
    }
}
