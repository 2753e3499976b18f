using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private static string Normalize(object value)
        {
            // Null cells become empty text; numbers and dates use the current culture's format.
            return Convert.ToString(value, CultureInfo.CurrentCulture).Trim().ToLowerInvariant();
        }
    }
}
