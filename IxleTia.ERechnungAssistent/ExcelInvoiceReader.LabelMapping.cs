/*
 * Finds German invoice labels in a worksheet's used range. For each invoice field, it stores in
 * the mapping config the address of the cell holding that field's value. The value cell is the one
 * just right of the label, or the first one past a merged label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace IxleTia.ERechnungAssistent;

internal sealed partial class ExcelInvoiceReader {
    private static void AutoMapCommonLabels(dynamic sheet, MappingConfig config)
    {
        // Keys are the field names passed to config.Get; each label is matched against the cell
        // text after Normalize and after trailing colons are trimmed.
        Dictionary<string, string[]> labels = new Dictionary<string, string[]>
        {
            ["InvoiceNumber"] = new[] { "rechnungsnummer", "rechnungs-nr", "rechnung nr" },
            ["InvoiceDate"] = new[] { "rechnungsdatum", "datum" },
            ["DeliveryDate"] = new[] { "leistungsdatum", "lieferdatum" },
            ["DueDate"] = new[] { "fälligkeit", "fällig am" },
            ["SellerVatId"] = new[] { "ust-idnr", "ust-id", "umsatzsteuer-id" },
            ["PaymentIban"] = new[] { "iban" },
            ["PaymentBic"] = new[] { "bic" }
        };

        dynamic used = sheet.UsedRange;
        int startRow = (int)used.Row;
        // Value2 indices are 1-based and relative to the used range's top-left cell. These offsets
        // turn them back into sheet coordinates: with a range starting at B3, r=1, c=1 gives row
        // 3, column 2.
        int startColumn = (int)used.Column;
        int rows = (int)used.Rows.Count;
        int columns = (int)used.Columns.Count;
        // Value2 of a single-cell range is a scalar, not an array, so nothing gets mapped then.
        object[,] values = used.Value2 as object[,];
        if (values == null)
        {
            return;
        }

        foreach (KeyValuePair<string, string[]> kvp in labels)
        {
            bool assigned = false;
            // Matching is by substring, but a cell holding another field's label that contains the
            // match belongs to that field, so "datum" skips "lieferdatum"; the first hit scanning
            // rows top to bottom, then columns left to right, wins, and each field is mapped at
            // most once.
            for (int r = 1; r <= rows && !assigned; r++)
            {
                for (int c = 1; c <= columns && !assigned; c++)
                {
                    string cell = Normalize(values [r, c]).TrimEnd(':');
                    string matched = kvp.Value.FirstOrDefault(label => cell.Contains(label));
                    if (matched == null || labels.Any(other => other.Key != kvp.Key && other.Value.Any(label => label.Contains(matched) && cell.Contains(label))))
                    {
                        continue;
                    }

                    dynamic labelCell = sheet.Cells[startRow + r - 1, startColumn + c - 1];
                    dynamic target = labelCell.Offset[0, 1];
                    if (labelCell.MergeCells)
                    {
                        // A label merged across A5:C5 puts its value in D5, on the label's row.
                        target = sheet.Cells[labelCell.Row, labelCell.MergeArea.Column + labelCell.MergeArea.Columns.Count];
                    }

                    FieldMapping field = config.Get(kvp.Key);
                    // Both false arguments give a relative address such as "D5" with no dollar
                    // signs, replacing any address already set.
                    field.Address = Convert.ToString(target.Address[false, false], CultureInfo.InvariantCulture);
                    assigned = true;
                }
            }
        }
    }
}
