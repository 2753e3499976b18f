// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono. This is not
// Excel itself: it offers only the members the add-in calls through `dynamic`, with the parameter
// names Excel uses, and keeps each workbook in a plain text file that can be written by hand.
//
// Workbook file format (UTF-8 text, one statement a line):
//
//   # comment                      blank lines and lines starting with '#' are skipped
//   name NAME =REFERENCE           defined name of the workbook, e.g. name Einheiten ='Listen'!$A$2:$A$4
//   [sheet NAME]                   starts a sheet; the statements below it belong to that sheet
//   A1: text                       text cell; one space after ':' is skipped; \n \r \t \\ \| are escapes
//   B2 = 12.5                      number (invariant culture, '.' as decimal point)
//   B3 = 2024-03-01                date: stored as Excel's date number with the format dd.mm.yyyy
//   B4 = TRUE                      boolean (TRUE or FALSE)
//   format B3 dd.mm.yyyy           number format with Excel's codes (General when absent)
//   bold A1:A10                    bold font
//   fill A1:A10 #E7F1FA            fill colour as RGB
//   width C 18.5                   column width in characters (8.43 when absent)
//   merge A1:C1                    merged area
//   validation B5:B9 | Type=3 | AlertStyle=1 | Operator=1 | Formula1==Einheiten | ErrorTitle=Falsch
//                                  data validation; the keys are the names of Validation's properties
//   visible hidden                 or: visible veryhidden (sheets are visible when absent)
//   active B7                      this sheet is the active sheet, B7 its active cell
//   select C3                      active cell of a sheet that is not the active sheet
//   [customxml]                    custom XML part: the lines up to [end] are its XML
//   <Settings xmlns="urn:example">...</Settings>
//   [end]
//
// Example:
//
//   [sheet Rechnung]
//   active B4
//   A1: Rechnungsnummer:
//   B1: RE-2024-0001
//   A2: Rechnungsdatum:
//   B2 = 2024-03-01
//   merge A4:C4
//   A4: Beratung
//   D4 = 2.5
//
// Workbook.Save writes the same format back, so save and reopen keep everything above. Without an
// "active" line the first visible sheet is active with A1 as its active cell. Not kept (and not
// offered): formulas, references with several areas, row heights and any other formatting. Text
// written through Value2 stays text; Excel would turn "01067" into the number 1067.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ExcelStandIn
{
    /// <summary>
    /// The Excel application: open workbooks, the active workbook, sheet and cell, and the range
    /// input box. Tests and the host answer the input box through InputBoxHandler.
    /// </summary>
    public sealed class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }

        /// <summary>Null when no workbook is open, like Excel's Nothing.</summary>
        public Workbook ActiveWorkbook
        {
            get { return Workbooks.Active; }
        }

        public Worksheet ActiveSheet
        {
            get { return ActiveWorkbook == null ? null : ActiveWorkbook.ActiveSheet; }
        }

        public Range ActiveCell
        {
            get { return ActiveSheet == null ? null : ActiveSheet.ActiveCell; }
        }

        /// <summary>
        /// Asked with prompt and title; returns an address such as "'Rechnung'!$AC$27:$AC$48" or
        /// "B5:B9" (on the active sheet), or null for Cancel.
        /// </summary>
        public Func<string, string, string> InputBoxHandler { get; set; }

        /// <summary>
        /// Answers as Excel does with Type 8, the only type the add-in asks for: the chosen Range,
        /// or the boolean false for Cancel.
        /// </summary>
        public object InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null,
            object HelpFile = null, object HelpContextID = null, object Type = null)
        {
            string answer = InputBoxHandler == null ? null : InputBoxHandler(Prompt, Convert.ToString(Title, CultureInfo.InvariantCulture));
            if (answer == null)
            {
                return false;
            }

            if (ActiveWorkbook == null)
            {
                throw new InvalidOperationException("No workbook is open.");
            }
            string address;
            string sheetName = Area.SplitSheet(answer, out address);
            Worksheet sheet = sheetName == null ? ActiveSheet : ActiveWorkbook.Worksheets[sheetName];
            return new Range(sheet, sheet.ResolveArea(address));
        }

        /// <summary>The stand-in keeps values only, no formulas, so there is nothing to recalculate.</summary>
        public void CalculateFull()
        {
        }
    }

    /// <summary>The open workbooks; the last opened or activated one is the active workbook.</summary>
    public sealed class Workbooks
    {
        private readonly Application application;
        private readonly List<Workbook> list = new List<Workbook>();
        private int newWorkbookNumber;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        internal Workbook Active { get; private set; }

        public int Count
        {
            get { return list.Count; }
        }

        /// <summary>Opens a workbook file of the stand-in's text format (described in Application.cs).</summary>
        public Workbook Open(object Filename)
        {
            string path = Path.GetFullPath(Convert.ToString(Filename, CultureInfo.InvariantCulture));
            // Like Excel, opening a workbook that is already open only activates it.
            Workbook open = list.FirstOrDefault(item => string.Equals(item.FullName, path, StringComparison.Ordinal));
            if (open != null)
            {
                Active = open;
                return open;
            }

            var workbook = new Workbook(application, path);
            WorkbookFile.Load(workbook, path);
            list.Add(workbook);
            Active = workbook;
            return workbook;
        }

        /// <summary>A new workbook "Mappe1", "Mappe2", … with one sheet; it has no file.</summary>
        public Workbook Add(object Template = null)
        {
            newWorkbookNumber++;
            var workbook = new Workbook(application, "Mappe" + newWorkbookNumber.ToString(CultureInfo.InvariantCulture));
            workbook.InsertSheet(0, "Tabelle1");
            list.Add(workbook);
            Active = workbook;
            return workbook;
        }

        internal void Activate(Workbook workbook)
        {
            if (list.Contains(workbook))
            {
                Active = workbook;
            }
        }
    }
}
