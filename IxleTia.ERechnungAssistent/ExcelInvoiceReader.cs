/*
 * Reads identifying details of the active workbook from a late-bound Excel application object
 * passed in at construction. Every property goes through ActiveWorkbook, which yields null when
 * there is no application or no open workbook. The other properties turn that null into fallbacks:
 * a German placeholder name, empty path strings, or "E-Rechnung" as the base name.
 */
using System;
using System.IO;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        /// <summary>
        /// Declared dynamic, so members such as Workbooks and ActiveWorkbook are resolved at
        /// runtime.
        /// </summary>
        private readonly dynamic application;

        public ExcelInvoiceReader(object excelApplication)
        {
            application = excelApplication;
        }

        public object ActiveWorkbook
        {
            get
            {
                // Checking the workbook count first means ActiveWorkbook is read only while at
                // least one workbook is open.
                if (application == null || application.Workbooks.Count == 0)
                    return null;

                return application.ActiveWorkbook;
            }
        }

        public string ActiveWorkbookName
        {
            get
            {
                dynamic workbook = ActiveWorkbook;
                return workbook == null ? "Keine Arbeitsmappe" : Convert.ToString(workbook.Name, System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        public string ActiveWorkbookDirectory
        {
            get
            {
                dynamic workbook = ActiveWorkbook;
                if (workbook == null)
                    return "";

                // Any exception while reading Path is caught and reported as an empty directory.
                try
                {
                    return Convert.ToString(workbook.Path, System.Globalization.CultureInfo.CurrentCulture) ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }

        public string ActiveWorkbookBaseName
        {
            get
            {
                string name = ActiveWorkbookName;
                // The placeholder check makes a missing workbook fall through to "E-Rechnung"; a
                // name like "Rechnung.xlsx" becomes "Rechnung".
                if (!string.IsNullOrWhiteSpace(name) && name != "Keine Arbeitsmappe")
                    return Path.GetFileNameWithoutExtension(name);

                return "E-Rechnung";
            }
        }

        public string ActiveWorkbookFullName
        {
            get
            {
                dynamic workbook = ActiveWorkbook;
                if (workbook == null)
                    return "";

                try
                {
                    return Convert.ToString(workbook.FullName, System.Globalization.CultureInfo.CurrentCulture) ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
