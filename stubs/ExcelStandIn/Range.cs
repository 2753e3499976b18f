// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono; not Excel
// itself. This file holds the range and the objects reached from it (address, offset, font,
// interior, validation).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ExcelStandIn
{
    /// <summary>What Count and a one-argument index count: cells, rows or columns.</summary>
    internal enum RangeMode
    {
        Cells,
        Rows,
        Columns
    }

    /// <summary>A block of cells on one sheet; a live view, so it always shows the sheet's current state.</summary>
    public sealed class Range
    {
        private readonly Worksheet sheet;
        private readonly Area area;
        private readonly RangeMode mode;

        internal Range(Worksheet sheet, Area area, RangeMode mode = RangeMode.Cells)
        {
            this.sheet = sheet;
            this.area = area;
            this.mode = mode;
        }

        internal Area Area
        {
            get { return area; }
        }

        public Worksheet Worksheet
        {
            get { return sheet; }
        }

        /// <summary>The first row of the range.</summary>
        public int Row
        {
            get { return area.Top; }
        }

        /// <summary>The first column of the range.</summary>
        public int Column
        {
            get { return area.Left; }
        }

        public Range Rows
        {
            get { return new Range(sheet, area, RangeMode.Rows); }
        }

        public Range Columns
        {
            get { return new Range(sheet, area, RangeMode.Columns); }
        }

        public Range Cells
        {
            get { return new Range(sheet, area); }
        }

        /// <summary>The number of cells; of rows for Rows, of columns for Columns.</summary>
        public int Count
        {
            get
            {
                if (mode == RangeMode.Rows) return area.Rows;
                if (mode == RangeMode.Columns) return area.Columns;
                return checked((int)area.CellCount);
            }
        }

        /// <summary>The cell at row and column counted from the range's first cell (1, 1).</summary>
        public Range this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = area.Top + Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture) - 1;
                int column = area.Left + Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture) - 1;
                return new Range(sheet, new Area(row, column, row, column));
            }
        }

        /// <summary>The n-th column of Columns, e.g. Columns[3]; the add-in indexes nothing else with one argument.</summary>
        public Range this[object Index]
        {
            get
            {
                if (mode != RangeMode.Columns)
                {
                    throw new NotSupportedException("The stand-in offers a single index on Columns only.");
                }
                int column = area.Left + Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1;
                return new Range(sheet, new Area(area.Top, column, area.Bottom, column), RangeMode.Columns);
            }
        }

        /// <summary>
        /// One cell: its value (double, string, bool or null). Several cells: a 1-based object[,].
        /// Setting a scalar fills every cell; setting an array fills cell by cell.
        /// </summary>
        public object Value2
        {
            get
            {
                if (area.IsSingleCell)
                {
                    Cell cell = sheet.FindCell(area.Top, area.Left);
                    return cell == null ? null : cell.Value;
                }

                var values = (object[,])Array.CreateInstance(typeof(object), new[] { area.Rows, area.Columns }, new[] { 1, 1 });
                foreach (KeyValuePair<long, Cell> entry in sheet.CellStore)
                {
                    int row = Worksheet.RowOf(entry.Key), column = Worksheet.ColumnOf(entry.Key);
                    if (area.Contains(row, column))
                    {
                        values[row - area.Top + 1, column - area.Left + 1] = entry.Value.Value;
                    }
                }
                return values;
            }
            set
            {
                var array = value as Array;
                for (int row = area.Top; row <= area.Bottom; row++)
                {
                    for (int column = area.Left; column <= area.Right; column++)
                    {
                        sheet.SetValue(row, column, array == null ? value : Element(array, row - area.Top, column - area.Left));
                    }
                }
            }
        }

        /// <summary>The text shown in the cell; for several cells the common text, or null when they differ.</summary>
        public string Text
        {
            get
            {
                if (area.IsSingleCell)
                {
                    return sheet.TextAt(area.Top, area.Left);
                }
                var texts = new HashSet<string>();
                int stored = 0;
                foreach (KeyValuePair<long, Cell> entry in sheet.CellStore)
                {
                    if (area.Contains(Worksheet.RowOf(entry.Key), Worksheet.ColumnOf(entry.Key)))
                    {
                        texts.Add(entry.Value.Text);
                        stored++;
                    }
                }
                if (stored < area.CellCount) texts.Add("");
                return texts.Count == 1 ? texts.First() : null;
            }
        }

        /// <summary>Address[rowAbsolute, columnAbsolute], e.g. Address[false, false] gives "B7".</summary>
        public AddressProperty Address
        {
            get { return new AddressProperty(area); }
        }

        /// <summary>Offset[rows, columns]: the range moved by that many rows and columns.</summary>
        public OffsetProperty Offset
        {
            get { return new OffsetProperty(this); }
        }

        /// <summary>True when every cell lies in a merged area, false when none does, null when mixed.</summary>
        public object MergeCells
        {
            get
            {
                long covered = sheet.MergeAreas.Where(merge => merge.Intersects(area)).Sum(merge => merge.Intersect(area).CellCount);
                if (covered == 0) return false;
                return covered == area.CellCount ? (object)true : null;
            }
        }

        /// <summary>The merged area holding the first cell, or the range itself when it is not merged.</summary>
        public Range MergeArea
        {
            get
            {
                Area? merge = sheet.FindMerge(area.Top, area.Left);
                return merge.HasValue ? new Range(sheet, merge.Value) : this;
            }
        }

        /// <summary>Empties the values and keeps the formatting, as in Excel.</summary>
        public void ClearContents()
        {
            sheet.ChangeStoredCells(area, cell => cell.Value = null);
        }

        /// <summary>
        /// Sets each column of the range to fit the longest text in the range's cells of that
        /// column (one character a unit); cells merged across columns do not count.
        /// </summary>
        public void AutoFit()
        {
            var longest = new Dictionary<int, int>();
            foreach (KeyValuePair<long, Cell> entry in sheet.CellStore)
            {
                int row = Worksheet.RowOf(entry.Key), column = Worksheet.ColumnOf(entry.Key);
                Area? merge = sheet.FindMerge(row, column);
                if (!area.Contains(row, column) || (merge.HasValue && merge.Value.Columns > 1))
                {
                    continue;
                }
                int length = entry.Value.Text.Split('\n').Max(line => line.Length);
                int known;
                longest[column] = longest.TryGetValue(column, out known) ? Math.Max(known, length) : length;
            }
            for (int column = area.Left; column <= area.Right; column++)
            {
                int length;
                if (longest.TryGetValue(column, out length) && length > 0) sheet.ColumnWidths[column] = length + 1;
                else sheet.ColumnWidths.Remove(column);
            }
            sheet.Changed();
        }

        public Font Font
        {
            get { return new Font(sheet, area); }
        }

        public Interior Interior
        {
            get { return new Interior(sheet, area); }
        }

        public Validation Validation
        {
            get { return new Validation(sheet, area); }
        }

        /// <summary>Activates the sheet and makes the range's first cell the active cell.</summary>
        public void Activate()
        {
            sheet.Activate();
            sheet.ActiveRow = area.Top;
            sheet.ActiveColumn = area.Left;
        }

        private static object Element(Array array, int row, int column)
        {
            if (array.Rank == 1)
            {
                return row == 0 && column < array.Length ? array.GetValue(array.GetLowerBound(0) + column) : null;
            }
            return row < array.GetLength(0) && column < array.GetLength(1)
                ? array.GetValue(array.GetLowerBound(0) + row, array.GetLowerBound(1) + column)
                : null;
        }
    }

    /// <summary>Range.Address, a property with arguments; ToString gives the absolute form "$A$1".</summary>
    public sealed class AddressProperty
    {
        private readonly Area area;

        internal AddressProperty(Area area)
        {
            this.area = area;
        }

        public string this[object RowAbsolute, object ColumnAbsolute]
        {
            get
            {
                return area.ToA1(Convert.ToBoolean(RowAbsolute, CultureInfo.InvariantCulture), Convert.ToBoolean(ColumnAbsolute, CultureInfo.InvariantCulture));
            }
        }

        public override string ToString()
        {
            return area.ToA1(true, true);
        }
    }

    /// <summary>Range.Offset, a property with arguments: Offset[RowOffset, ColumnOffset].</summary>
    public sealed class OffsetProperty
    {
        private readonly Range range;

        internal OffsetProperty(Range range)
        {
            this.range = range;
        }

        public Range this[object RowOffset, object ColumnOffset]
        {
            get
            {
                int rows = Convert.ToInt32(RowOffset, CultureInfo.InvariantCulture);
                int columns = Convert.ToInt32(ColumnOffset, CultureInfo.InvariantCulture);
                Area area = range.Area;
                return new Range(range.Worksheet, new Area(area.Top + rows, area.Left + columns, area.Bottom + rows, area.Right + columns));
            }
        }
    }

    public sealed class Font
    {
        private readonly Worksheet sheet;
        private readonly Area area;

        internal Font(Worksheet sheet, Area area)
        {
            this.sheet = sheet;
            this.area = area;
        }

        /// <summary>Read from the first cell; set on every cell.</summary>
        public bool Bold
        {
            get
            {
                Cell cell = sheet.FindCell(area.Top, area.Left);
                return cell != null && cell.Bold;
            }
            set { sheet.ChangeCells(area, cell => cell.Bold = value); }
        }
    }

    public sealed class Interior
    {
        private readonly Worksheet sheet;
        private readonly Area area;

        internal Interior(Worksheet sheet, Area area)
        {
            this.sheet = sheet;
            this.area = area;
        }

        /// <summary>Sets the fill of every cell as an OLE colour (0x00BBGGRR).</summary>
        public object Color
        {
            set
            {
                int color = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                sheet.ChangeCells(area, cell => cell.Fill = color);
            }
        }
    }

    /// <summary>
    /// Range.Validation: the data validation rule on the range's first cell. Add puts a new rule
    /// on the range; Delete removes the range from every rule.
    /// </summary>
    public sealed class Validation
    {
        private readonly Worksheet sheet;
        private readonly Area area;

        internal Validation(Worksheet sheet, Area area)
        {
            this.sheet = sheet;
            this.area = area;
        }

        public int Type => (int)Get("Type");

        public int AlertStyle => (int)Get("AlertStyle");

        public string Formula1 => (string)Get("Formula1");

        public bool IgnoreBlank { get { return (bool)Get("IgnoreBlank"); } set { Set("IgnoreBlank", value); } }

        public bool InCellDropdown { get { return (bool)Get("InCellDropdown"); } set { Set("InCellDropdown", value); } }

        public bool ShowInput { get { return (bool)Get("ShowInput"); } set { Set("ShowInput", value); } }

        public string InputTitle { get { return (string)Get("InputTitle"); } set { Set("InputTitle", value ?? ""); } }

        public string InputMessage { get { return (string)Get("InputMessage"); } set { Set("InputMessage", value ?? ""); } }

        public bool ShowError { get { return (bool)Get("ShowError"); } set { Set("ShowError", value); } }

        public string ErrorTitle { get { return (string)Get("ErrorTitle"); } set { Set("ErrorTitle", value ?? ""); } }

        public string ErrorMessage { get { return (string)Get("ErrorMessage"); } set { Set("ErrorMessage", value ?? ""); } }

        /// <summary>E.g. Add(3, 1, 1, "=Einheiten"): a list (xlValidateList) with stop alert and between operator.</summary>
        public void Add(object Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            var added = new ValidationRule(area);
            added.Values["Type"] = Convert.ToInt32(Type, CultureInfo.InvariantCulture);
            if (AlertStyle != null) added.Values["AlertStyle"] = Convert.ToInt32(AlertStyle, CultureInfo.InvariantCulture);
            if (Operator != null) added.Values["Operator"] = Convert.ToInt32(Operator, CultureInfo.InvariantCulture);
            added.Values["Formula1"] = Convert.ToString(Formula1, CultureInfo.InvariantCulture) ?? "";
            added.Values["Formula2"] = Convert.ToString(Formula2, CultureInfo.InvariantCulture) ?? "";
            sheet.Validations.Add(added);
            sheet.Changed();
        }

        public void Delete()
        {
            List<ValidationRule> kept = sheet.Validations.SelectMany(rule => rule.Area.Subtract(area).Select(piece => rule.CopyTo(piece))).ToList();
            sheet.Validations.Clear();
            sheet.Validations.AddRange(kept);
            sheet.Changed();
        }

        private object Get(string key)
        {
            return Rule().Values[key];
        }

        private void Set(string key, object value)
        {
            Rule().Values[key] = value;
            sheet.Changed();
        }

        private ValidationRule Rule()
        {
            ValidationRule rule = sheet.Validations.FirstOrDefault(item => item.Area.Contains(area.Top, area.Left));
            if (rule == null)
            {
                throw new InvalidOperationException("The range has no data validation.");
            }
            return rule;
        }
    }

    /// <summary>One data validation rule: its area and its values by Validation property name.</summary>
    internal sealed class ValidationRule
    {
        internal static readonly string[] Keys =
        {
            "Type", "AlertStyle", "Operator", "Formula1", "Formula2", "IgnoreBlank", "InCellDropdown",
            "ShowInput", "InputTitle", "InputMessage", "ShowError", "ErrorTitle", "ErrorMessage"
        };

        internal ValidationRule(Area area)
        {
            Area = area;
            // Excel's values for a rule just added.
            Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Type"] = 0, ["AlertStyle"] = 1, ["Operator"] = 1, ["Formula1"] = "", ["Formula2"] = "",
                ["IgnoreBlank"] = true, ["InCellDropdown"] = true, ["ShowInput"] = true, ["InputTitle"] = "",
                ["InputMessage"] = "", ["ShowError"] = true, ["ErrorTitle"] = "", ["ErrorMessage"] = ""
            };
        }

        internal Area Area { get; }

        internal Dictionary<string, object> Values { get; }

        internal ValidationRule CopyTo(Area area)
        {
            var copy = new ValidationRule(area);
            foreach (KeyValuePair<string, object> entry in Values) copy.Values[entry.Key] = entry.Value;
            return copy;
        }

        /// <summary>Reads a value from the workbook file: numbers for the first three keys, booleans for the Show/Ignore/InCell ones.</summary>
        internal void SetFromText(string key, string text)
        {
            string known = Keys.FirstOrDefault(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
            if (known == null)
            {
                throw new FormatException("Unknown validation property '" + key + "'.");
            }
            object current = Values[known];
            if (current is int) Values[known] = int.Parse(text.Trim(), CultureInfo.InvariantCulture);
            else if (current is bool) Values[known] = bool.Parse(text.Trim());
            else Values[known] = text;
        }
    }
}
