// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono; not Excel
// itself. This file holds the cell block arithmetic and A1 address parsing.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ExcelStandIn
{
    /// <summary>A rectangular block of cells; rows and columns are 1-based and inclusive.</summary>
    internal struct Area
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        internal static readonly Area WholeSheet = new Area(1, 1, MaxRows, MaxColumns);

        private static readonly Regex CellPattern = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$");

        public readonly int Top;
        public readonly int Left;
        public readonly int Bottom;
        public readonly int Right;

        public Area(int top, int left, int bottom, int right)
        {
            Top = Math.Min(top, bottom);
            Bottom = Math.Max(top, bottom);
            Left = Math.Min(left, right);
            Right = Math.Max(left, right);
            if (Top < 1 || Left < 1 || Bottom > MaxRows || Right > MaxColumns)
            {
                throw new ArgumentOutOfRangeException("area", "The reference lies outside the sheet.");
            }
        }

        public int Rows
        {
            get { return Bottom - Top + 1; }
        }

        public int Columns
        {
            get { return Right - Left + 1; }
        }

        public long CellCount
        {
            get { return (long)Rows * Columns; }
        }

        public bool IsSingleCell
        {
            get { return Top == Bottom && Left == Right; }
        }

        public bool Contains(int row, int column)
        {
            return row >= Top && row <= Bottom && column >= Left && column <= Right;
        }

        public bool Intersects(Area other)
        {
            return other.Top <= Bottom && other.Bottom >= Top && other.Left <= Right && other.Right >= Left;
        }

        public Area Intersect(Area other)
        {
            return new Area(Math.Max(Top, other.Top), Math.Max(Left, other.Left), Math.Min(Bottom, other.Bottom), Math.Min(Right, other.Right));
        }

        /// <summary>The smallest area holding both.</summary>
        public Area Union(Area other)
        {
            return new Area(Math.Min(Top, other.Top), Math.Min(Left, other.Left), Math.Max(Bottom, other.Bottom), Math.Max(Right, other.Right));
        }

        /// <summary>The parts of this area outside other: at most four blocks.</summary>
        public IEnumerable<Area> Subtract(Area other)
        {
            if (!Intersects(other))
            {
                yield return this;
                yield break;
            }

            Area cut = Intersect(other);
            if (cut.Top > Top) yield return new Area(Top, Left, cut.Top - 1, Right);
            if (cut.Bottom < Bottom) yield return new Area(cut.Bottom + 1, Left, Bottom, Right);
            if (cut.Left > Left) yield return new Area(cut.Top, Left, cut.Bottom, cut.Left - 1);
            if (cut.Right < Right) yield return new Area(cut.Top, cut.Right + 1, cut.Bottom, Right);
        }

        /// <summary>"A1" for one cell, "A1:C3" for a block, with dollar signs where asked.</summary>
        public string ToA1(bool rowAbsolute, bool columnAbsolute)
        {
            string first = CellA1(Top, Left, rowAbsolute, columnAbsolute);
            return IsSingleCell ? first : first + ":" + CellA1(Bottom, Right, rowAbsolute, columnAbsolute);
        }

        public override string ToString()
        {
            return ToA1(false, false);
        }

        public static string CellA1(int row, int column, bool rowAbsolute, bool columnAbsolute)
        {
            return (columnAbsolute ? "$" : "") + ColumnName(column) + (rowAbsolute ? "$" : "") + row.ToString(CultureInfo.InvariantCulture);
        }

        public static string ColumnName(int column)
        {
            string name = "";
            while (column > 0)
            {
                name = (char)('A' + (column - 1) % 26) + name;
                column = (column - 1) / 26;
            }
            return name;
        }

        public static int ColumnNumber(string letters)
        {
            int number = 0;
            foreach (char letter in letters.ToUpperInvariant())
            {
                number = number * 26 + (letter - 'A' + 1);
            }
            return number;
        }

        /// <summary>Reads "A1", "$A$1", "a1:c3" or "$A$1:$C$3".</summary>
        public static bool TryParse(string text, out Area area)
        {
            area = default(Area);
            // Only single cells and blocks are read here: Excel's Range also accepts whole columns
            // such as "A:A", whole rows such as "1:1" and several areas joined by commas, but each
            // of these gives false in this stub.
            string[] parts = (text ?? "").Trim().Split(':');
            int top, left, bottom, right;
            if (parts.Length > 2 || !TryParseCell(parts[0], out top, out left))
            {
                return false;
            }
            if (parts.Length == 1)
            {
                bottom = top;
                right = left;
            }
            else if (!TryParseCell(parts[1], out bottom, out right))
            {
                return false;
            }

            area = new Area(top, left, bottom, right);
            return true;
        }

        private static bool TryParseCell(string text, out int row, out int column)
        {
            row = 0;
            column = 0;
            Match match = CellPattern.Match(text.Trim());
            if (!match.Success)
            {
                return false;
            }
            column = ColumnNumber(match.Groups[1].Value);
            row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            return row >= 1 && row <= MaxRows && column >= 1 && column <= MaxColumns;
        }

        /// <summary>
        /// Splits "='Kunde''s Blatt'!$A$1:$B$2" or "Rechnung!B4" into the sheet name (null without
        /// a sheet part) and the address after the '!'. A leading '=' is dropped.
        /// </summary>
        public static string SplitSheet(string reference, out string address)
        {
            string text = (reference ?? "").Trim().TrimStart('=').Trim();
            int bang = text.LastIndexOf('!');
            if (bang < 0)
            {
                address = text;
                return null;
            }

            address = text.Substring(bang + 1);
            string sheet = text.Substring(0, bang).Trim();
            if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
            {
                sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
            }
            return sheet;
        }
    }
}
