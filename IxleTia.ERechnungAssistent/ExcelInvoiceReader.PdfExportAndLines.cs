/*
 * Reads invoice data out of an Excel workbook through late-bound COM calls and can export the
 * active sheet as a PDF. ReadLines turns a configured row range into invoice lines by reading
 * cells through Cell and CellOptional, and RequireColumn validates the column letters first.
 * ReadText resolves one mapped field, either from a fixed constant or from a cell.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public void ExportActiveSheetToPdf(string path)
        {
            dynamic workbook = RequireWorkbook();
            var sheet = workbook.ActiveSheet;
            // Forces a full recalculation before export, so the PDF shows current formula results
            // rather than stale cached values.
            application.CalculateFull();
            // The first argument 0 selects PDF as the fixed output format.
            sheet.ExportAsFixedFormat(0, path, 0, true, false);
            // Any file under 1000 bytes is treated as a failed export, along with a missing file.
            if (!File.Exists(path) || new FileInfo(path).Length < 1000) throw new InvalidOperationException("Excel hat keine verwendbare PDF-Datei erzeugt.");
        }

        private void ReadLines(dynamic sheet, MappingConfig config, InvoiceData invoice)
        {
            // Requires a start row of at least 1 and an end row not before it. The span may be at
            // most 10000, so up to 10001 rows are read.
            if (config.LineStartRow < 1 || config.LineEndRow < config.LineStartRow || config.LineEndRow - config.LineStartRow > 10000) throw new InvalidOperationException("Der Positionsbereich ist ungültig.");
            RequireColumn(config.LineDescriptionColumn, "Bezeichnung");
            RequireColumn(config.LineQuantityColumn, "Menge");
            RequireColumn(config.LineUnitColumn, "Einheit");
            RequireColumn(config.LineUnitPriceColumn, "Einzelpreis");
            // Numbering counts only the rows actually added, so skipped blank rows leave no gaps
            // in the line Ids.
            var number = 1;
            for (var row = config.LineStartRow; row <= config.LineEndRow; row++)
            {
                object descriptionValue = Cell(sheet, config.LineDescriptionColumn, row);
                object quantityValue = Cell(sheet, config.LineQuantityColumn, row);
                object unitValue = Cell(sheet, config.LineUnitColumn, row);
                object priceValue = Cell(sheet, config.LineUnitPriceColumn, row);
                object taxRateValue = CellOptional(sheet, config.LineTaxRateColumn, row);
                object taxCategoryValue = CellOptional(sheet, config.LineTaxCategoryColumn, row);
                object productId = CellOptional(sheet, config.LineProductIdColumn, row);
                // Convert.ToString returns an empty string for a null cell value, so Trim is safe
                // on empty cells.
                var description = Convert.ToString(descriptionValue, CultureInfo.CurrentCulture).Trim();
                var quantity = Convert.ToString(quantityValue, CultureInfo.CurrentCulture).Trim();
                var priceText = Convert.ToString(priceValue, CultureInfo.CurrentCulture).Trim();
                // A row counts as empty only if description, quantity and price are all blank. A
                // row with just a unit or tax rate is still skipped.
                if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(quantity) && string.IsNullOrWhiteSpace(priceText)) continue;
                decimal parsedQuantity, parsedPrice;
                TextConversion.TryDecimal(quantityValue, out parsedQuantity);
                TextConversion.TryDecimal(priceValue, out parsedPrice);
                var taxRate = config.DefaultTaxRate;
                decimal parsedRate;
                if (taxRateValue != null && TextConversion.TryDecimal(taxRateValue, out parsedRate))
                {
                    // Rates given as fractions are scaled to percent: 0.19 becomes 19. A value of
                    // exactly 1 becomes 100, and 7 stays 7.
                    taxRate = parsedRate > 0 && parsedRate <= 1 ? parsedRate * 100 : parsedRate;
                }
                var taxCategory = Convert.ToString(taxCategoryValue, CultureInfo.CurrentCulture).Trim().ToUpperInvariant();
                // A blank category cell falls back to the configured default, or to "S" when that
                // default is null.
                if (string.IsNullOrWhiteSpace(taxCategory)) taxCategory = (config.DefaultTaxCategory ?? "S").Trim().ToUpperInvariant();
                invoice.Lines.Add(new InvoiceLine
                {
                    Id = number.ToString(CultureInfo.InvariantCulture),
                    ProductId = Convert.ToString(productId, CultureInfo.CurrentCulture).Trim(),
                    Description = description,
                    Quantity = parsedQuantity,
                    UnitDisplay = Convert.ToString(unitValue, CultureInfo.CurrentCulture).Trim(),
                    UnitCode = TextConversion.UnitCode(Convert.ToString(unitValue, CultureInfo.CurrentCulture).Trim()),
                    UnitPrice = parsedPrice,
                    TaxRate = taxRate,
                    TaxCategory = taxCategory,
                    NetAmount = InvoiceData.RoundMoney(parsedQuantity * parsedPrice)
                });
                number++;
            }
        }

        private static object Cell(dynamic sheet, string column, int row)
        {
            // Builds an A1-style address, for example column "c" and row 7 give "C7". Value2
            // returns the raw cell value without date or currency conversion.
            return sheet.Range[column.ToUpperInvariant() + row.ToString(CultureInfo.InvariantCulture)].Value2;
        }

        private static object CellOptional(dynamic sheet, string column, int row)
        {
            // A blank column name means the optional field is not mapped, and null is returned
            // without touching the sheet.
            return string.IsNullOrWhiteSpace(column) ? null : Cell(sheet, column, row);
        }

        private static void RequireColumn(string value, string label)
        {
            // A null value is matched as an empty string, which fails the pattern. Only one to
            // three letters are accepted.
            if (!Regex.IsMatch(value ?? "", "^[A-Za-z]{1,3}$")) throw new InvalidOperationException("Die Spalte für " + label + " ist ungültig.");
        }

        private string ReadText(dynamic workbook, MappingConfig config, string key)
        {
            var mapping = config.Get(key);
            object raw;
            // A non-blank constant takes precedence, and the mapped cell address is then not read
            // at all.
            if (!string.IsNullOrWhiteSpace(mapping.Constant)) raw = mapping.Constant;
            else raw = ReadCellValue(workbook, config.SheetName, mapping.Address, true);
            return TextConversion.ApplyTransform(Convert.ToString(raw, CultureInfo.CurrentCulture), mapping.Transform);
        }
    }
}
