// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono; not Excel
// itself. This file is the stand-in's own small PDF writer behind Worksheet.ExportAsFixedFormat;
// Excel's renderer is not rebuilt: the PDF shows each cell's displayed text at its grid position.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ExcelStandIn
{
    internal static class PdfExport
    {
        private const double PageWidth = 595.28;
        private const double PageHeight = 841.89;
        private const double Margin = 36;
        private const double RowHeight = 15;
        private const double FontSize = 10;

        // WinAnsiEncoding codes 0x80 to 0x9F; '\uFFFF' marks the unused codes.
        private const string WinAnsiHigh = "\u20AC\uFFFF\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\uFFFF\u017D\uFFFF"
            + "\uFFFF\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\uFFFF\u017E\u0178";

        /// <summary>
        /// A4 portrait pages of the used range in Helvetica, scaled down so all columns fit the page
        /// width; rows run on to further pages.
        /// </summary>
        internal static void Write(Worksheet sheet, string path)
        {
            Area used = sheet.UsedArea ?? new Area(1, 1, 1, 1);
            var columnX = new List<double>();
            double width = 0;
            for (int column = used.Left; column <= used.Right; column++)
            {
                columnX.Add(width);
                // Excel's width in characters of the standard font, as points: (7 px a character + 5 px) * 0.75.
                width += (sheet.ColumnWidth(column) * 7 + 5) * 0.75;
            }
            double scale = Math.Min(1, (PageWidth - 2 * Margin) / width);
            double rowHeight = RowHeight * scale;
            int rowsPerPage = (int)((PageHeight - 2 * Margin) / rowHeight);
            int pageCount = Math.Max(1, (used.Rows + rowsPerPage - 1) / rowsPerPage);

            var pages = new StringBuilder[pageCount];
            for (int page = 0; page < pageCount; page++)
            {
                pages[page] = new StringBuilder("BT\n");
            }
            foreach (KeyValuePair<long, Cell> entry in sheet.CellStore.OrderBy(item => item.Key))
            {
                int row = Worksheet.RowOf(entry.Key) - used.Top, column = Worksheet.ColumnOf(entry.Key) - used.Left;
                string text = entry.Value.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                double x = Margin + columnX[column] * scale + 2 * scale;
                double y = PageHeight - Margin - (row % rowsPerPage + 1) * rowHeight + 4 * scale;
                pages[row / rowsPerPage].Append(entry.Value.Bold ? "/F2 " : "/F1 ").Append(Number(FontSize * scale)).Append(" Tf 1 0 0 1 ")
                    .Append(Number(x)).Append(' ').Append(Number(y)).Append(" Tm ").Append(PdfString(text)).Append(" Tj\n");
            }

            // Objects: 1 catalog, 2 page tree, 3 and 4 fonts, then a page and its content stream
            // for each page.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pageCount).Select(page => (5 + 2 * page).ToString(CultureInfo.InvariantCulture) + " 0 R"))
                    + "] /Count " + pageCount.ToString(CultureInfo.InvariantCulture) + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
            };
            for (int page = 0; page < pageCount; page++)
            {
                string content = pages[page].Append("ET\n").ToString();
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(PageWidth) + " " + Number(PageHeight) + "]"
                    + " /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + 2 * page).ToString(CultureInfo.InvariantCulture) + " 0 R >>");
                objects.Add("<< /Length " + content.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n" + content + "endstream");
            }

            using (var output = new MemoryStream())
            {
                Write(output, "%PDF-1.4\n");
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Write(output, (i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = output.Position;
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                }
                table.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
                    .Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
                Write(output, table.ToString());
                File.WriteAllBytes(path, output.ToArray());
            }
        }

        /// <summary>Writes ASCII text; every string handed here is ASCII (PdfString escapes the rest).</summary>
        private static void Write(Stream output, string text)
        {
            byte[] bytes = text.Select(ch => (byte)ch).ToArray();
            output.Write(bytes, 0, bytes.Length);
        }

        private static string Number(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>A PDF string in WinAnsiEncoding: bytes outside printable ASCII as octal escapes; unknown characters as '?'.</summary>
        private static string PdfString(string text)
        {
            var result = new StringBuilder("(");
            foreach (char ch in text)
            {
                int code = ch < 128 || (ch >= 160 && ch <= 255) ? ch : WinAnsiHigh.IndexOf(ch) >= 0 ? 0x80 + WinAnsiHigh.IndexOf(ch) : '?';
                if (code < 32 || code == 127) code = ' ';
                if (code == '(' || code == ')' || code == '\\') result.Append('\\').Append((char)code);
                else if (code > 126) result.Append('\\').Append(Convert.ToString(code, 8));
                else result.Append((char)code);
            }
            return result.Append(')').ToString();
        }
    }
}
