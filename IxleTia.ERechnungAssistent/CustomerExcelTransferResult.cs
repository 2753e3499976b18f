/*
 * Plain mutable record of a count, two flags and missing field names.
 */
using System.Collections.Generic;

namespace IxleTia.ERechnungAssistent
{

    internal sealed class CustomerExcelTransferResult
    {
        internal int WrittenFieldCount;

        internal bool CustomerBlockCreated;

        internal bool DueDateWritten;

        /// <summary>
        /// Readonly only guards the reference; entries are added to this one list.
        /// </summary>
        internal readonly List<string> MissingFields = new List<string>();
    }
}
