/*
 * Mutable holder for a row span and its sheet, address and columns.
 */
namespace IxleTia.ERechnungAssistent
{
    internal sealed class ExcelRangeSelection
    {
        public int FirstRow;
        public int LastRow;
        /// <summary>
        /// The string fields start empty, never null.
        /// </summary>
        public string SheetName = "";
        public string QualifiedAddress = "";
        public string ColumnLetters = "";
    }
}
