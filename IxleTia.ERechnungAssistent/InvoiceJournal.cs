/*
 * Plain data holders for the invoice journal: one finalized or pending invoice with its hashes and
 * validation status, a number reserved for an invoice within a series, and the counts and backup
 * path reported by a journal reset.
 */
using System;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class InvoiceJournalRecord
    {
        internal string Id = "";
        internal string SellerKey = "";
        internal string SeriesKey = "";
        internal string InvoiceNumber = "";
        internal string BuyerName = "";
        internal DateTime InvoiceDate;
        internal decimal Total;
        internal string Currency = "EUR";
        internal string Format = "";
        internal string Status = "";
        /// <summary>
        /// The generated file's path; the backup service includes it when it exists and rewrites it
        /// on restore.
        /// </summary>
        internal string OutputPath = "";
        internal string SourceWorkbookPath = "";
        internal string FileSha256 = "";
        internal string StructuredDataSha256 = "";
        internal string ValidationStatus = "";
        internal DateTime CreatedUtc;
        internal DateTime? FinalizedUtc;
        /// <summary>
        /// Defaults to "invoice" until set otherwise.
        /// </summary>
        internal string DocumentKind = "invoice";
        internal string PreviousInvoiceNumber = "";
        internal string AppVersion = "";
        internal string RulesVersion = "";
    }

    internal sealed class NumberReservation
    {
        internal string InvoiceId = "";
        internal string InvoiceNumber = "";
        internal string SeriesKey = "";
    }

    internal sealed class JournalResetSummary
    {
        internal int InvoiceCount;
        internal int EventCount;
        internal int NumberSeriesCount;
        internal string BackupPath = "";
    }
}
