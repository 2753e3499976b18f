// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono; not Excel
// itself. This file holds the sheet with its cells, merged areas, column widths and validations.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ExcelStandIn
{
    public sealed class Worksheet
    {
        internal const double DefaultColumnWidth = 8.43;

        private string name;
        private int visible = -1;

        internal Worksheet(Workbook workbook, string name)
        {
            Workbook = workbook;
            this.name = name;
        }

        internal Workbook Workbook { get; }

        /// <summary>The stored cells by Key(row, column); empty cells are not stored.</summary>
        internal Dictionary<long, Cell> CellStore { get; } = new Dictionary<long, Cell>();

        internal Dictionary<int, double> ColumnWidths { get; } = new Dictionary<int, double>();

        internal List<Area> MergeAreas { get; } = new List<Area>();

        internal List<ValidationRule> Validations { get; } = new List<ValidationRule>();

        internal int ActiveRow { get; set; } = 1;

        internal int ActiveColumn { get; set; } = 1;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                Changed();
            }
        }

        /// <summary>
        /// xlSheetVisible (-1), xlSheetHidden (0) or xlSheetVeryHidden (2). Hiding the active sheet
        /// activates the next visible one.
        /// </summary>
        public int Visible
        {
            get { return visible; }
            set
            {
                if (value != -1 && value != 0 && value != 2)
                {
                    throw new ArgumentException("Visible must be -1, 0 or 2.");
                }
                if (value != -1 && visible == -1)
                {
                    List<Worksheet> sheets = Workbook.SheetList;
                    int index = sheets.IndexOf(this);
                    if (Workbook.Active == this)
                    {
                        Workbook.Active = sheets.Skip(index + 1).Concat(sheets.Take(index).Reverse()).First(sheet => sheet.visible == -1);
                    }
                }
                visible = value;
                Changed();
            }
        }

        /// <summary>Range["A1"], Range["A1:C3"], Range["$A$1"], Range["DefinedName"], Range[cell1, cell2].</summary>
        public RangeProperty Range
        {
            get { return new RangeProperty(this); }
        }

        /// <summary>All cells of the sheet; Cells[row, column] gives one cell.</summary>
        public Range Cells
        {
            get { return new Range(this, Area.WholeSheet); }
        }

        /// <summary>All columns of the sheet; Columns[3] is column C.</summary>
        public Range Columns
        {
            get { return new Range(this, Area.WholeSheet, RangeMode.Columns); }
        }

        /// <summary>The block from the first to the last stored cell; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get { return new Range(this, UsedArea ?? new Area(1, 1, 1, 1)); }
        }

        public void Activate()
        {
            if (visible != -1)
            {
                throw new InvalidOperationException("A hidden sheet cannot be activated.");
            }
            Workbook.Activate();
            Workbook.Active = this;
        }

        /// <summary>
        /// Writes the used range as a PDF (Type 0, xlTypePDF) with the stand-in's own small PDF
        /// writer: each cell's displayed text at its place in the grid. The other parameters are
        /// accepted and ignored.
        /// </summary>
        public void ExportAsFixedFormat(object Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
            object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
        {
            if (Convert.ToInt32(Type, CultureInfo.InvariantCulture) != 0)
            {
                throw new NotSupportedException("The stand-in exports PDF (Type 0) only.");
            }
            string path = Convert.ToString(Filename, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A file name is needed for the export.");
            }
            PdfExport.Write(this, System.IO.Path.GetFullPath(path));
        }

        internal Range ActiveCell
        {
            get { return new Range(this, new Area(ActiveRow, ActiveColumn, ActiveRow, ActiveColumn)); }
        }

        internal Area? UsedArea
        {
            get
            {
                if (CellStore.Count == 0)
                {
                    return null;
                }
                int top = int.MaxValue, left = int.MaxValue, bottom = 0, right = 0;
                foreach (long key in CellStore.Keys)
                {
                    top = Math.Min(top, RowOf(key));
                    bottom = Math.Max(bottom, RowOf(key));
                    left = Math.Min(left, ColumnOf(key));
                    right = Math.Max(right, ColumnOf(key));
                }
                return new Area(top, left, bottom, right);
            }
        }

        internal static long Key(int row, int column)
        {
            return ((long)row << 16) | (uint)column;
        }

        internal static int RowOf(long key)
        {
            return (int)(key >> 16);
        }

        internal static int ColumnOf(long key)
        {
            return (int)(key & 0xFFFF);
        }

        internal Cell FindCell(int row, int column)
        {
            Cell cell;
            return CellStore.TryGetValue(Key(row, column), out cell) ? cell : null;
        }

        internal string TextAt(int row, int column)
        {
            Cell cell = FindCell(row, column);
            return cell == null ? "" : cell.Text;
        }

        /// <summary>Writes a value as Value2 does; a date written to a cell without a format gets a date format, as in Excel.</summary>
        internal void SetValue(int row, int column, object value)
        {
            bool isDate;
            object cellValue = Cell.ToCellValue(value, out isDate);
            ChangeCells(new Area(row, column, row, column), cell =>
            {
                cell.Value = cellValue;
                if (isDate && cell.Format == null) cell.Format = "dd.mm.yyyy";
            });
        }

        /// <summary>Lets change run on every cell of the area (stored or not), then drops cells left empty.</summary>
        internal void ChangeCells(Area area, Action<Cell> change)
        {
            for (int row = area.Top; row <= area.Bottom; row++)
            {
                for (int column = area.Left; column <= area.Right; column++)
                {
                    long key = Key(row, column);
                    Cell cell;
                    if (!CellStore.TryGetValue(key, out cell))
                    {
                        cell = new Cell();
                    }
                    change(cell);
                    if (cell.IsEmpty) CellStore.Remove(key);
                    else CellStore[key] = cell;
                }
            }
            Changed();
        }

        /// <summary>Like ChangeCells, but only for the cells already stored (for blocks as big as a column).</summary>
        internal void ChangeStoredCells(Area area, Action<Cell> change)
        {
            foreach (long key in CellStore.Keys.Where(item => area.Contains(RowOf(item), ColumnOf(item))).ToList())
            {
                change(CellStore[key]);
                if (CellStore[key].IsEmpty) CellStore.Remove(key);
            }
            Changed();
        }

        internal Area? FindMerge(int row, int column)
        {
            foreach (Area merge in MergeAreas)
            {
                if (merge.Contains(row, column)) return merge;
            }
            return null;
        }

        internal double ColumnWidth(int column)
        {
            double width;
            return ColumnWidths.TryGetValue(column, out width) ? width : DefaultColumnWidth;
        }

        /// <summary>Resolves "B4", "B4:C9", "Rechnung!B4" (this sheet only) or a defined name that points into this sheet.</summary>
        internal Area ResolveArea(string reference)
        {
            string address;
            string sheetName = Area.SplitSheet(reference, out address);
            if (sheetName != null && !string.Equals(sheetName, name, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The reference '" + reference + "' belongs to another sheet than '" + name + "'.");
            }

            Area area;
            if (Area.TryParse(address, out area))
            {
                return area;
            }
            DefinedName defined = Workbook.Names.Find(address.Trim());
            if (defined != null)
            {
                string target;
                string targetSheet = Area.SplitSheet(defined.RefersTo, out target);
                if ((targetSheet == null || string.Equals(targetSheet, name, StringComparison.OrdinalIgnoreCase)) && Area.TryParse(target, out area))
                {
                    return area;
                }
            }
            throw new ArgumentException("'" + reference + "' is not a cell reference on sheet '" + name + "'.");
        }

        internal void Changed()
        {
            Workbook.Saved = false;
        }
    }

    /// <summary>Worksheet.Range, a property with arguments: Range["A1"] or Range[cell1, cell2].</summary>
    public sealed class RangeProperty
    {
        private readonly Worksheet sheet;

        internal RangeProperty(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Range this[object Cell1]
        {
            get { return new Range(sheet, AreaOf(Cell1)); }
        }

        /// <summary>The block spanning both corners; each is an address text or a Range.</summary>
        public Range this[object Cell1, object Cell2]
        {
            get { return new Range(sheet, AreaOf(Cell1).Union(AreaOf(Cell2))); }
        }

        private Area AreaOf(object cell)
        {
            var range = cell as Range;
            if (range != null)
            {
                if (range.Worksheet != sheet)
                {
                    throw new ArgumentException("The range belongs to another sheet.");
                }
                return range.Area;
            }
            return sheet.ResolveArea(Convert.ToString(cell, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>One stored cell: its value (null, double, string or bool) and its formatting.</summary>
    internal sealed class Cell
    {
        public object Value;
        public string Format;
        public bool Bold;
        public int? Fill;

        public bool IsEmpty
        {
            get { return Value == null && Format == null && !Bold && Fill == null; }
        }

        /// <summary>
        /// The text Excel shows: General numbers in the current culture (up to ten digits), dates
        /// and other formats as their format says.
        /// </summary>
        public string Text
        {
            get
            {
                if (Value == null) return "";
                if (Value is string) return (string)Value;
                if (Value is bool) return (bool)Value ? "TRUE" : "FALSE";

                double number = (double)Value;
                string format = Format ?? "General";
                if (string.Equals(format, "General", StringComparison.OrdinalIgnoreCase) || format == "@")
                {
                    return number.ToString("G10", CultureInfo.CurrentCulture);
                }
                try
                {
                    return IsDateFormat(format)
                        ? DateTime.FromOADate(number).ToString(DateFormat(format), CultureInfo.InvariantCulture)
                        : number.ToString(format, CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return number.ToString("G10", CultureInfo.CurrentCulture);
                }
            }
        }

        /// <summary>Turns a value given to Value2 into what a cell holds; a DateTime becomes Excel's date number.</summary>
        public static object ToCellValue(object value, out bool isDate)
        {
            isDate = false;
            if (value == null || value is DBNull) return null;
            // An empty text empties the cell, as in Excel.
            if (value is string) return ((string)value).Length == 0 ? null : value;
            if (value is bool) return value;
            if (value is DateTime)
            {
                isDate = true;
                return ((DateTime)value).ToOADate();
            }
            if (value is double || value is float || value is decimal || value is int || value is long || value is short
                || value is byte || value is uint || value is ulong || value is ushort || value is sbyte)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            throw new ArgumentException("A cell cannot hold a value of type " + value.GetType().FullName + ".");
        }

        private static bool IsDateFormat(string format)
        {
            return StripLiterals(format).IndexOfAny("dmyhDMYH".ToCharArray()) >= 0;
        }

        private static string StripLiterals(string format)
        {
            var kept = new System.Text.StringBuilder();
            bool quoted = false, bracketed = false;
            foreach (char ch in format)
            {
                if (ch == '"') quoted = !quoted;
                else if (!quoted && ch == '[') bracketed = true;
                else if (!quoted && ch == ']') bracketed = false;
                else if (!quoted && !bracketed) kept.Append(ch);
            }
            return kept.ToString();
        }

        /// <summary>Excel's date codes as .NET ones: m is the month (minutes after h), h the 24-hour clock.</summary>
        private static string DateFormat(string format)
        {
            var result = new System.Text.StringBuilder();
            bool quoted = false;
            char lastCode = ' ';
            foreach (char ch in format)
            {
                char lower = char.ToLowerInvariant(ch);
                if (ch == '"') quoted = !quoted;
                if (quoted || "dmyhs".IndexOf(lower) < 0)
                {
                    result.Append(ch);
                    continue;
                }
                if (lower == 'm') result.Append(lastCode == 'h' ? 'm' : 'M');
                else if (lower == 'h') result.Append('H');
                else result.Append(lower);
                if (lower != 'm' || lastCode != 'h') lastCode = lower;
            }
            // A single letter would be read as a standard .NET format.
            return result.Length == 1 ? "%" + result : result.ToString();
        }
    }
}
