
/*
 * Decides whether a worksheet uses a known invoice layout by comparing the normalized text of five
 * fixed header cells with expected labels.
 */
namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private static bool LooksLikeIxleTiaTemplate(dynamic sheet)
        {
            try
            {
                // All five must match; the last cell only needs to start with "einzel".
                return Normalize(sheet.Range["L21"].Text) == "rechnungsnummer:"
                    && Normalize(sheet.Range["U21"].Text) == "rechnungsdatum:"
                    && Normalize(sheet.Range["H26"].Text) == "bezeichnung"
                    && Normalize(sheet.Range["Y26"].Text) == "menge"
                    && Normalize(sheet.Range["AI26"].Text).StartsWith("einzel");
            }
            catch
            {
                // Any read error counts as no match.
                return false;
            }
        }
    }
}
