// Stand-in for Microsoft Excel's object model, used to run the add-in on Linux/Mono; not Excel
// itself. This file reads and writes the workbook text format described in Application.cs.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ExcelStandIn
{
    internal static class WorkbookFile
    {
        private static readonly Regex CellLine = new Regex(@"^\s*(\$?[A-Za-z]{1,3}\$?[0-9]+)\s*(:|=)(.*)$");

        internal static void Load(Workbook workbook, string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            Worksheet sheet = null;
            Worksheet active = null;
            var visibility = new Dictionary<Worksheet, int>();

            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                string trimmed = line.Trim();
                try
                {
                    if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (trimmed == "[customxml]")
                    {
                        var xml = new List<string>();
                        while (++index < lines.Length && lines[index].Trim() != "[end]")
                        {
                            xml.Add(lines[index]);
                        }
                        workbook.CustomXMLParts.Add(string.Join("\n", xml));
                        continue;
                    }
                    if (trimmed.StartsWith("[sheet ", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                    {
                        string name = trimmed.Substring(7, trimmed.Length - 8).Trim();
                        if (workbook.SheetList.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // This line refuses only a repeated name; Excel also refuses sheet
                            // names longer than 31 characters or containing : \ / ? * [ ].
                            throw new FormatException("The sheet '" + name + "' appears twice.");
                        }
                        sheet = workbook.InsertSheet(workbook.SheetList.Count, name);
                        continue;
                    }

                    Match cell = CellLine.Match(line);
                    string keyword = trimmed.Split(' ')[0];
                    string rest = trimmed.Substring(keyword.Length).Trim();
                    if (keyword == "name")
                    {
                        int space = rest.IndexOf(' ');
                        if (space < 0) throw new FormatException("A name needs a reference.");
                        workbook.Names.Add(rest.Substring(0, space), rest.Substring(space + 1).Trim());
                        continue;
                    }
                    if (sheet == null)
                    {
                        throw new FormatException("Cells and sheet settings must follow a [sheet NAME] line.");
                    }
                    if (cell.Success)
                    {
                        Area area = ParseArea(cell.Groups[1].Value);
                        if (cell.Groups[2].Value == ":")
                        {
                            string text = cell.Groups[3].Value;
                            sheet.SetValue(area.Top, area.Left, Unescape(text.StartsWith(" ", StringComparison.Ordinal) ? text.Substring(1) : text));
                        }
                        else
                        {
                            sheet.SetValue(area.Top, area.Left, ParseValue(cell.Groups[3].Value.Trim()));
                        }
                        continue;
                    }

                    switch (keyword)
                    {
                        case "active":
                            active = sheet;
                            SetActiveCell(sheet, rest);
                            break;
                        case "select":
                            SetActiveCell(sheet, rest);
                            break;
                        case "visible":
                            visibility[sheet] = rest == "hidden" ? 0 : rest == "veryhidden" ? 2 : rest == "visible" ? -1 : int.Parse(rest, CultureInfo.InvariantCulture);
                            break;
                        case "width":
                            string[] width = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            sheet.ColumnWidths[Area.ColumnNumber(width[0])] = double.Parse(width[1], CultureInfo.InvariantCulture);
                            break;
                        case "merge":
                            sheet.MergeAreas.Add(ParseArea(rest));
                            break;
                        case "bold":
                            sheet.ChangeCells(ParseArea(rest), item => item.Bold = true);
                            break;
                        case "fill":
                            string[] fill = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            int rgb = int.Parse(fill[1].TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                            // The file holds RGB; Excel's colour numbers are BGR.
                            int ole = ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
                            sheet.ChangeCells(ParseArea(fill[0]), item => item.Fill = ole);
                            break;
                        case "format":
                            int gap = rest.IndexOf(' ');
                            if (gap < 0) throw new FormatException("A format line needs a format.");
                            string format = rest.Substring(gap + 1).Trim();
                            sheet.ChangeCells(ParseArea(rest.Substring(0, gap)), item => item.Format = format);
                            break;
                        case "validation":
                            List<string> fields = SplitFields(rest);
                            var rule = new ValidationRule(ParseArea(fields[0]));
                            foreach (string field in fields.Skip(1))
                            {
                                int equals = field.IndexOf('=');
                                if (equals < 0) throw new FormatException("A validation field needs the form Key=Value.");
                                rule.SetFromText(field.Substring(0, equals).Trim(), Unescape(field.Substring(equals + 1)));
                            }
                            sheet.Validations.Add(rule);
                            break;
                        default:
                            throw new FormatException("Unknown statement.");
                    }
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    throw new FormatException(path + ", line " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + ex.Message + " (" + trimmed + ")", ex);
                }
            }

            if (workbook.SheetList.Count == 0)
            {
                workbook.InsertSheet(0, "Tabelle1");
            }
            foreach (KeyValuePair<Worksheet, int> entry in visibility)
            {
                entry.Key.Visible = entry.Value;
            }
            // An "active" line on a hidden sheet still makes it the active sheet here, while Excel
            // cannot activate a hidden sheet; without any "active" line and with every sheet
            // hidden, First throws.
            workbook.Active = active ?? workbook.SheetList.First(item => item.Visible == -1);
            workbook.Saved = true;
        }

        internal static void Save(Workbook workbook, string path)
        {
            var text = new StringBuilder();
            text.Append("# ExcelStandIn workbook: a plain text stand-in for an Excel file (format: see ExcelStandIn/Application.cs)\n");
            foreach (DefinedName name in workbook.Names.List)
            {
                text.Append("name ").Append(name.Name).Append(' ').Append(name.RefersTo).Append('\n');
            }

            foreach (Worksheet sheet in workbook.SheetList)
            {
                text.Append("[sheet ").Append(sheet.Name).Append("]\n");
                if (sheet.Visible != -1)
                {
                    text.Append("visible ").Append(sheet.Visible == 0 ? "hidden" : "veryhidden").Append('\n');
                }
                string activeCell = Area.CellA1(sheet.ActiveRow, sheet.ActiveColumn, false, false);
                if (sheet == workbook.Active) text.Append("active ").Append(activeCell).Append('\n');
                else if (activeCell != "A1") text.Append("select ").Append(activeCell).Append('\n');
                foreach (KeyValuePair<int, double> width in sheet.ColumnWidths.OrderBy(item => item.Key))
                {
                    text.Append("width ").Append(Area.ColumnName(width.Key)).Append(' ').Append(width.Value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                }
                foreach (Area merge in sheet.MergeAreas)
                {
                    text.Append("merge ").Append(merge.ToA1(false, false)).Append('\n');
                }
                foreach (KeyValuePair<long, Cell> entry in sheet.CellStore.OrderBy(item => item.Key))
                {
                    WriteCell(text, Area.CellA1(Worksheet.RowOf(entry.Key), Worksheet.ColumnOf(entry.Key), false, false), entry.Value);
                }
                foreach (ValidationRule rule in sheet.Validations)
                {
                    text.Append("validation ").Append(rule.Area.ToA1(false, false));
                    foreach (string key in ValidationRule.Keys)
                    {
                        object value = rule.Values[key];
                        string shown = value is bool ? ((bool)value ? "True" : "False") : Convert.ToString(value, CultureInfo.InvariantCulture);
                        text.Append(" | ").Append(key).Append('=').Append(Escape(shown));
                    }
                    text.Append('\n');
                }
            }

            foreach (CustomXMLPart part in workbook.CustomXMLParts.List)
            {
                text.Append("[customxml]\n").Append(part.XML.Replace("\r\n", "\n")).Append("\n[end]\n");
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        private static void WriteCell(StringBuilder text, string address, Cell cell)
        {
            if (cell.Value is string)
            {
                text.Append(address).Append(": ").Append(Escape((string)cell.Value)).Append('\n');
            }
            else if (cell.Value is bool)
            {
                text.Append(address).Append(" = ").Append((bool)cell.Value ? "TRUE" : "FALSE").Append('\n');
            }
            else if (cell.Value != null)
            {
                text.Append(address).Append(" = ").Append(((double)cell.Value).ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            }
            if (cell.Format != null) text.Append("format ").Append(address).Append(' ').Append(cell.Format).Append('\n');
            if (cell.Bold) text.Append("bold ").Append(address).Append('\n');
            if (cell.Fill != null)
            {
                int ole = cell.Fill.Value;
                int rgb = ((ole & 0xFF) << 16) | (ole & 0xFF00) | ((ole >> 16) & 0xFF);
                text.Append("fill ").Append(address).Append(" #").Append(rgb.ToString("X6", CultureInfo.InvariantCulture)).Append('\n');
            }
        }

        private static object ParseValue(string text)
        {
            if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            DateTime date;
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date;
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Area ParseArea(string text)
        {
            Area area;
            if (!Area.TryParse(text, out area)) throw new FormatException("'" + text + "' is not a cell address.");
            return area;
        }

        private static void SetActiveCell(Worksheet sheet, string address)
        {
            Area area = ParseArea(address.Length == 0 ? "A1" : address);
            sheet.ActiveRow = area.Top;
            sheet.ActiveColumn = area.Left;
        }

        /// <summary>Splits at each '|' that is not escaped as "\|"; the parts keep their escapes.</summary>
        private static List<string> SplitFields(string text)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    current.Append(text[i]).Append(text[++i]);
                }
                else if (text[i] == '|')
                {
                    fields.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(text[i]);
                }
            }
            fields.Add(current.ToString().Trim());
            return fields;
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("|", "\\|");
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    result.Append(text[i]);
                    continue;
                }
                char next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }
}
