using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Turns what Excel gives (doubles, OLE dates, German-formatted text) and what users write
    /// (unit and country names) into the values an e-invoice needs.
    /// </summary>
    internal static class TextConversion
    {
        // ISO 3166-1 alpha-2, then the alpha-3 code and the German and English names.
        private static readonly string[][] Countries =
        {
            new[] { "DE", "DEU", "Deutschland", "Germany", "Bundesrepublik Deutschland" },
            new[] { "AT", "AUT", "Österreich", "Austria" },
            new[] { "CH", "CHE", "Schweiz", "Switzerland" },
            new[] { "LI", "LIE", "Liechtenstein" },
            new[] { "FR", "FRA", "Frankreich", "France" },
            new[] { "IT", "ITA", "Italien", "Italy" },
            new[] { "ES", "ESP", "Spanien", "Spain" },
            new[] { "PT", "PRT", "Portugal" },
            new[] { "NL", "NLD", "Niederlande", "Netherlands", "Holland" },
            new[] { "BE", "BEL", "Belgien", "Belgium" },
            new[] { "LU", "LUX", "Luxemburg", "Luxembourg" },
            new[] { "DK", "DNK", "Dänemark", "Denmark" },
            new[] { "SE", "SWE", "Schweden", "Sweden" },
            new[] { "NO", "NOR", "Norwegen", "Norway" },
            new[] { "FI", "FIN", "Finnland", "Finland" },
            new[] { "IE", "IRL", "Irland", "Ireland" },
            new[] { "PL", "POL", "Polen", "Poland" },
            new[] { "CZ", "CZE", "Tschechien", "Czechia", "Czech Republic" },
            new[] { "SK", "SVK", "Slowakei", "Slovakia" },
            new[] { "SI", "SVN", "Slowenien", "Slovenia" },
            new[] { "HU", "HUN", "Ungarn", "Hungary" },
            new[] { "HR", "HRV", "Kroatien", "Croatia" },
            new[] { "RO", "ROU", "Rumänien", "Romania" },
            new[] { "BG", "BGR", "Bulgarien", "Bulgaria" },
            new[] { "GR", "GRC", "Griechenland", "Greece" },
            new[] { "EE", "EST", "Estland", "Estonia" },
            new[] { "LV", "LVA", "Lettland", "Latvia" },
            new[] { "LT", "LTU", "Litauen", "Lithuania" },
            new[] { "MT", "MLT", "Malta" },
            new[] { "CY", "CYP", "Zypern", "Cyprus" },
            new[] { "GB", "GBR", "Vereinigtes Königreich", "Großbritannien", "United Kingdom", "UK" },
            new[] { "US", "USA", "Vereinigte Staaten", "United States" }
        };

        /// <summary>
        /// The UN/ECE code of a unit of TemplatePreparationForm.AvailableUnits as written in Excel,
        /// e.g. "Stunde" gives "HUR". A known code stays a code ("hur" gives "HUR"); a blank unit
        /// counts as one piece (C62); any other text gives "", which the validation reports as a
        /// missing or unknown unit.
        /// </summary>
        public static string UnitCode(string unit)
        {
            string text = (unit ?? "").Trim();
            if (text.Length == 0) return "C62";
            TemplateUnit match = TemplatePreparationForm.AvailableUnits.FirstOrDefault(item =>
                string.Equals(item.Display, text, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Code, text, StringComparison.OrdinalIgnoreCase));
            return match == null ? "" : match.Code;
        }

        /// <summary>
        /// The ISO 3166-1 alpha-2 code of a country name or code, e.g. "Österreich" or "aut"
        /// give "AT". A blank country is Germany; other two-letter text is taken as a code and
        /// upper-cased; anything else is passed on trimmed.
        /// </summary>
        public static string CountryCode(string country)
        {
            string text = (country ?? "").Trim();
            if (text.Length == 0) return "DE";
            string[] match = Countries.FirstOrDefault(row => row.Any(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase)));
            if (match != null) return match[0];
            return Regex.IsMatch(text, "^[A-Za-z]{2}$") ? text.ToUpperInvariant() : text;
        }

        /// <summary>
        /// A number from an Excel value: numbers as they are, text in German notation
        /// ("1.234,56 €", "19 %") or with a decimal point ("0.19"). Blank or other text fails.
        /// </summary>
        public static bool TryDecimal(object value, out decimal result)
        {
            result = 0m;
            if (value == null || value is DBNull || value is bool || value is DateTime) return false;
            if (value is decimal)
            {
                result = (decimal)value;
                return true;
            }
            if (value is double || value is float)
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 7.9e28) return false;
                // Through the shortest round-trip text, so 0.1 + 0.2 in Excel gives 0.3, not
                // 0.30000000000000004.
                return decimal.TryParse(number.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            }
            if (value is IConvertible && !(value is string))
            {
                try
                {
                    result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // Currency signs, percent signs and every kind of space are dropped.
            string text = Regex.Replace(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", @"[\s\u00A0\u202F€%]|EUR", "", RegexOptions.IgnoreCase);
            if (text.Length == 0) return false;
            int comma = text.LastIndexOf(',');
            int dot = text.LastIndexOf('.');
            if (comma >= 0 && dot >= 0)
            {
                // Both present: the later one separates the decimals, e.g. "1.234,56" or "1,234.56".
                text = comma > dot ? text.Replace(".", "").Replace(',', '.') : text.Replace(",", "");
            }
            else if (comma >= 0)
            {
                // Only commas: one is the German decimal comma, several group thousands.
                text = text.IndexOf(',') == comma ? text.Replace(',', '.') : text.Replace(",", "");
            }
            else if (dot >= 0)
            {
                // Only dots: several group thousands ("1.234.567"); one with exactly three digits
                // after it and a non-zero part before it is a German thousands dot ("1.234"),
                // otherwise it is a decimal point ("0.19", "12.5").
                bool grouping = text.IndexOf('.') != dot
                    || Regex.IsMatch(text, @"^[-+]?[1-9]\d{0,2}\.\d{3}$");
                if (grouping) text = text.Replace(".", "");
            }

            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// A date from an Excel value: a DateTime, an OLE date number as Value2 gives it
        /// (45658 is 1 January 2025), or text such as "31.12.2025", "31.12.25" or "2025-12-31".
        /// </summary>
        public static bool TryDate(object value, out DateTime result)
        {
            result = DateTime.MinValue;
            if (value == null || value is DBNull || value is bool) return false;
            if (value is DateTime)
            {
                result = (DateTime)value;
                return true;
            }
            if (value is double || value is float || value is decimal || value is int || value is long || value is short)
            {
                double serial = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // Excel's date range: 1 January 1900 up to 31 December 9999.
                if (double.IsNaN(serial) || serial < 1 || serial >= 2958466) return false;
                result = DateTime.FromOADate(serial);
                return true;
            }

            string text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
            if (text.Length == 0) return false;
            string[] formats =
            {
                "d.M.yyyy", "d.M.yy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss", "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyyMMdd"
            };
            return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result);
        }

        /// <summary>
        /// The text of a field after the transform its mapping names. No named transform exists
        /// yet, so every transform gives the text trimmed; null gives "".
        /// </summary>
        public static string ApplyTransform(string value, string transform)
        {
            return (value ?? "").Trim();
        }
    }
}
