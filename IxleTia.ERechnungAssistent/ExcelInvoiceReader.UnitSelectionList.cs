/*
 * Turns a selected Excel range into unit dropdowns. It writes the given display values and their
 * converted codes onto a helper sheet, points a workbook name at the display column, and adds list
 * validation referring to that name to each row of the selection. The helper sheet and the name
 * are reused on later calls, so each call replaces the previous list. A step label is updated
 * before each stage, so a failure is rethrown naming the stage where it happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public void ApplyUnitSelectionList(ExcelRangeSelection selection, IList<string> displayValues)
        {
            // Both checks run before the workbook is touched.
            if (selection == null)
            {
                throw new InvalidOperationException("Bitte wählen Sie zuerst die Excel-Zellen für die Einheit aus.");
            }
            if (displayValues == null || displayValues.Count == 0)
            {
                throw new InvalidOperationException("Bitte aktivieren Sie mindestens eine Einheit.");
            }

            dynamic workbook = RequireWorkbook();
            dynamic worksheet = GetSheet(workbook, selection.SheetName);
            string cellAddress = selection.QualifiedAddress ?? "";
            // Strips any sheet prefix, since the range is resolved on the worksheet already found
            // by name; "Tabelle1!B5:B9" becomes "B5:B9".
            int sheetSeparatorIndex = cellAddress.LastIndexOf('!');
            if (sheetSeparatorIndex >= 0)
            {
                cellAddress = cellAddress.Substring(sheetSeparatorIndex + 1);
            }

            dynamic target = worksheet.Range[cellAddress];
            string step = "Hilfstabelle vorbereiten";

            try
            {
                dynamic listSheet = null;
                try
                {
                    // The lookup throws when the sheet is missing; the catch then appends a new
                    // sheet after the last one and names it.
                    listSheet = workbook.Worksheets["_AZ_ERechnung_Listen"];
                }
                catch
                {
                    listSheet = workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                    listSheet.Name = "_AZ_ERechnung_Listen";
                }

                // The Visible state is set here before writing and changed again at the end, but
                // only after every row has succeeded.
                listSheet.Visible = -1;

                step = "Einheiten in die Hilfstabelle schreiben";
                // Clearing the whole sheet removes leftover rows from an earlier, longer list.
                listSheet.Cells.ClearContents();
                listSheet.Range["A1"].Value2 = "Einheit (sichtbar)";
                listSheet.Range["B1"].Value2 = "E-Rechnungs-Code (UN/ECE)";

                for (int i = 0; i < displayValues.Count; i++)
                {
                    string displayValue = displayValues[i];
                    // Row 1 holds the headers, so value i goes to row i + 2, with its converted
                    // code beside it in column B.
                    listSheet.Cells[i + 2, 1].Value2 = displayValue;
                    listSheet.Cells[i + 2, 2].Value2 = TextConversion.UnitCode(displayValue);
                }

                try
                {
                    // Removing the old name lets it be added again with the current list length.
                    workbook.Names.Item("_AZ_ERechnung_Einheiten").Delete();
                }
                catch
                {
                    // Der Name existiert noch nicht.
                }

                step = "benannten Einheitenbereich anlegen";
                // With three values the formula ends in $A$2:$A$4. Only column A is referenced, so
                // the dropdown offers display values, not codes.
                string rangeFormula = "='_AZ_ERechnung_Listen'!$A$2:$A$" + (displayValues.Count + 1).ToString(CultureInfo.InvariantCulture);
                workbook.Names.Add("_AZ_ERechnung_Einheiten", rangeFormula);

                string listFormula = "=_AZ_ERechnung_Einheiten";
                // Each row of the target gets validation on its first column only.
                int rowCount = Convert.ToInt32(target.Rows.Count, CultureInfo.InvariantCulture);
                for (int i = 1; i <= rowCount; i++)
                {
                    // The labels give sheet rows, FirstRow + i - 1; with FirstRow 5, i = 1 names
                    // row 5.
                    step = "Auswahlliste in Zeile " + (selection.FirstRow + i - 1).ToString(CultureInfo.CurrentCulture) + " einrichten";
                    dynamic cell = target.Cells[i, 1];
                    // For a merged cell, the rule is applied to the whole merge area.
                    dynamic mergeArea = cell.MergeCells ? cell.MergeArea : cell;
                    step = "vorhandene Prüfung in Zeile " + (selection.FirstRow + i - 1).ToString(CultureInfo.CurrentCulture) + " entfernen";
                    // Clears any existing rule so that Add starts from an empty validation.
                    mergeArea.Validation.Delete();
                    step = "Liste in Zeile " + (selection.FirstRow + i - 1).ToString(CultureInfo.CurrentCulture) + " zuweisen";
                    mergeArea.Validation.Add(3, 1, 1, listFormula);
                    step = "Eigenschaften der Liste in Zeile " + (selection.FirstRow + i - 1).ToString(CultureInfo.CurrentCulture) + " setzen";
                    mergeArea.Validation.IgnoreBlank = true;
                    mergeArea.Validation.InCellDropdown = true;
                    mergeArea.Validation.ShowInput = false;
                    mergeArea.Validation.InputTitle = "";
                    mergeArea.Validation.InputMessage = "";
                    mergeArea.Validation.ShowError = true;
                    step = "Fehlertitel in Zeile " + (selection.FirstRow + i - 1).ToString(CultureInfo.CurrentCulture) + " setzen";
                    mergeArea.Validation.ErrorTitle = "Ungültige Einheit";
                    step = "Fehlerhinweis in Zeile " + (selection.FirstRow + i - 1).ToString(CultureInfo.CurrentCulture) + " setzen";
                    mergeArea.Validation.ErrorMessage = "Bitte wählen Sie eine Einheit aus der vorbereiteten Liste.";
                }

                listSheet.Visible = 2;
            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception and adds the last step label
                // to the message.
                throw new InvalidOperationException("Die Einheiten-Auswahlliste konnte in Excel nicht eingerichtet werden (" + step + "). " + ex.Message, ex);
            }
        }

    }
}
