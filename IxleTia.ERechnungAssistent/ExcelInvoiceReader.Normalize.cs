/*
 * Turns any value into trimmed, lower-case text, so comparisons ignore case and surrounding
 * spaces.
 */
using System;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private static string Normalize(object value)
        {
            // Null becomes an empty string, and numbers use the current culture's format.
            return Convert.ToString(value, CultureInfo.CurrentCulture).Trim().ToLowerInvariant();
        }
    }
}
