using System;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    // ============================================================================
    // Excel‑Leser (ohne In‑Code‑Referenz auf Microsoft.Office.Interop.Excel):
    // Die COM‑Automation wird dynamisch im Runtime aufgelöst. So kompiliert die
    // Anwendung ohne die PIA.
    // ============================================================================
    internal sealed partial class ExcelInvoiceReader
    {
        /// <summary>
        /// Legt ab der aktiven Zelle einen Kundenblock im Blatt an: links die
        /// Beschriftungen (fett, hellblau hinterlegt), rechts daneben die Werte des
        /// Kunden. Beide Spalten werden in der Breite angepasst. Anschließend werden
        /// Blattname und die Zellen der Rechnungsempfänger-Felder ins Mapping
        /// übernommen.
        /// </summary>
        private void CreateCustomerBlockAtActiveCell(MappingConfig config, CustomerRecord customer)
        {
            RequireWorkbook();
            dynamic active = application.ActiveCell;
            int row = Convert.ToInt32(active.Row, System.Globalization.CultureInfo.InvariantCulture);
            int col = Convert.ToInt32(active.Column, System.Globalization.CultureInfo.InvariantCulture);
            string[] customerHeaders = {
                "Kundennummer", "Kunde", "Straße/Hausnummer", "PLZ", "Ort", "Land",
                "USt-IdNr.", "E-Mail",
                "Leitweg-ID/Käuferreferenz", "Zahlungsziel (Tage)"
            };
            // The order must match customerHeaders index for index. Payment terms of zero or less
            // become an empty string, leaving the cell blank instead of showing 0.
            object[] customerValues = {
                customer.CustomerNumber, customer.Name, customer.Street, customer.Postcode,
                customer.City, customer.CountryCode, customer.VatId, customer.Email,
                customer.BuyerReference, customer.PaymentTermsDays > 0 ? (object)customer.PaymentTermsDays : ""
            };
            // Existing content in the ten rows of both columns is overwritten without checking.
            for (int i = 0; i < customerHeaders.Length; i++)
            {
                active.Worksheet.Cells[row + i, col].Value2 = customerHeaders[i];
                active.Worksheet.Cells[row + i, col + 1].Value2 = customerValues[i];
            }
            // Header formatieren: fett, helles Blau, Spaltenbreite anpassen
            dynamic headerRange = active.Worksheet.Range[active.Worksheet.Cells[row, col], active.Worksheet.Cells[row + customerHeaders.Length - 1, col]];
            headerRange.Font.Bold = true;
            // ToOle yields the BGR-ordered integer that Excel's Color property expects.
            headerRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(231, 241, 250));
            // AutoFit runs after writing so widths cover labels and values. It fits whole columns,
            // so other content in them also counts.
            active.Worksheet.Columns[col].AutoFit();
            active.Worksheet.Columns[col + 1].AutoFit();
            // Mapping setzen für Rechnungsempfänger
            config.SheetName = Convert.ToString(active.Worksheet.Name, System.Globalization.CultureInfo.CurrentCulture);
            // Each offset is the value's index in customerHeaders (1 = Kunde … 8 = Leitweg-ID), so
            // reordering either array silently remaps buyer fields. Customer number (0) and
            // payment terms (9) are written but not mapped.
            SetMappedCell(config, "BuyerName", active.Worksheet, row + 1, col + 1);
            SetMappedCell(config, "BuyerStreet", active.Worksheet, row + 2, col + 1);
            SetMappedCell(config, "BuyerPostcode", active.Worksheet, row + 3, col + 1);
            SetMappedCell(config, "BuyerCity", active.Worksheet, row + 4, col + 1);
            SetMappedCell(config, "BuyerCountry", active.Worksheet, row + 5, col + 1);
            SetMappedCell(config, "BuyerVatId", active.Worksheet, row + 6, col + 1);
            SetMappedCell(config, "BuyerEmail", active.Worksheet, row + 7, col + 1);
            SetMappedCell(config, "BuyerReference", active.Worksheet, row + 8, col + 1);
        }
    }
}
