/*
 * Fields keeps one fixed, ordered table that pairs each workbook field key with a German caption
 * and a navigation section number. FieldDefinition is the immutable record behind each entry:
 * three readonly fields, set once by its constructor. The table holds 40 entries with distinct
 * keys, and no logic beyond building it.
 */
namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Every field key that ExcelInvoiceReader reads, in reading order, with its German caption
    /// and its section. Section is the index of InvoicePreviewForm's navigation: 0 Allgemein,
    /// 1 Verkäufer, 2 Käufer, 3 Positionen, 4 Umsatzsteuer, 5 Summen, 6 Zahlung,
    /// 7 Rechnungsbezüge. The positions are columns, not fields, so section 3 has no entry here.
    /// </summary>
    internal static class Fields
    {
        /// <summary>
        /// The entries are ordered by reading, not by section. The seller fields (section 1) and
        /// buyer fields (section 2) come first. Section 0 is split: nine general fields come early,
        /// and Note comes later, after the payment fields. Code that groups by section therefore
        /// has to filter on Section rather than take contiguous slices. For example, section 0
        /// yields ten entries, InvoiceNumber through PurchaseOrderReference plus Note.
        /// </summary>
        public static readonly FieldDefinition[] All =
        {
            new FieldDefinition("SellerName", "Name des Verkäufers", 1),
            new FieldDefinition("SellerStreet", "Straße/Hausnummer des Verkäufers", 1),
            new FieldDefinition("SellerPostcode", "PLZ des Verkäufers", 1),
            new FieldDefinition("SellerCity", "Ort des Verkäufers", 1),
            new FieldDefinition("SellerCountry", "Land des Verkäufers", 1),
            new FieldDefinition("SellerVatId", "USt-IdNr. des Verkäufers", 1),
            new FieldDefinition("SellerTaxNumber", "Steuernummer des Verkäufers", 1),
            new FieldDefinition("SellerEmail", "E-Mail des Verkäufers", 1),
            new FieldDefinition("SellerPhone", "Telefon des Verkäufers", 1),
            new FieldDefinition("SellerContactName", "Ansprechpartner des Verkäufers", 1),
            new FieldDefinition("BuyerName", "Name des Käufers", 2),
            new FieldDefinition("BuyerStreet", "Straße/Hausnummer des Käufers", 2),
            new FieldDefinition("BuyerPostcode", "PLZ des Käufers", 2),
            new FieldDefinition("BuyerCity", "Ort des Käufers", 2),
            new FieldDefinition("BuyerCountry", "Land des Käufers", 2),
            new FieldDefinition("BuyerVatId", "USt-IdNr. des Käufers", 2),
            new FieldDefinition("BuyerEmail", "E-Mail des Käufers", 2),
            new FieldDefinition("InvoiceNumber", "Rechnungsnummer", 0),
            new FieldDefinition("InvoiceDate", "Rechnungsdatum", 0),
            new FieldDefinition("DeliveryDate", "Leistungs-/Lieferdatum", 0),
            new FieldDefinition("DueDate", "Fälligkeitsdatum", 0),
            new FieldDefinition("BillingPeriodStart", "Leistungszeitraum von", 0),
            new FieldDefinition("BillingPeriodEnd", "Leistungszeitraum bis", 0),
            new FieldDefinition("BuyerReference", "Leitweg-ID/Käuferreferenz", 0),
            new FieldDefinition("BusinessProcessType", "Geschäftsprozess", 0),
            new FieldDefinition("PurchaseOrderReference", "Bestellnummer", 0),
            new FieldDefinition("PreviousInvoiceNumber", "Vorherige Rechnungsnummer", 7),
            new FieldDefinition("PreviousInvoiceDate", "Vorheriges Rechnungsdatum", 7),
            new FieldDefinition("PaymentIban", "IBAN", 6),
            new FieldDefinition("PaymentBic", "BIC", 6),
            new FieldDefinition("PaymentAccountName", "Kontoinhaber", 6),
            new FieldDefinition("PaymentReference", "Zahlungsreferenz", 6),
            new FieldDefinition("Note", "Notiz", 0),
            new FieldDefinition("ExemptionReason", "Grund der Steuerbefreiung", 4),
            new FieldDefinition("DocumentAllowance", "Nachlass", 5),
            new FieldDefinition("DocumentCharge", "Zuschlag", 5),
            new FieldDefinition("PrepaidAmount", "Bereits gezahlt", 5),
            new FieldDefinition("WorkbookNetTotal", "Nettosumme laut Excel", 5),
            new FieldDefinition("WorkbookTaxTotal", "Umsatzsteuer laut Excel", 5),
            new FieldDefinition("WorkbookGrandTotal", "Gesamtbetrag laut Excel", 5)
        };
    }

    /// <summary>
    /// This is a plain immutable value: nothing can change Key, Caption or Section once the
    /// constructor has run.
    /// </summary>
    internal sealed class FieldDefinition
    {
        /// <summary>
        /// This is the identifier string; within All, every key is distinct.
        /// </summary>
        public readonly string Key;
        public readonly string Caption;
        /// <summary>
        /// This is the navigation index. All uses the values 0, 1, 2, 4, 5, 6 and 7, and never 3.
        /// </summary>
        public readonly int Section;

        /// <summary>
        /// The constructor stores its arguments as given, with no check for null, empty strings or
        /// the section range.
        /// </summary>
        public FieldDefinition(string key, string caption, int section)
        {
            Key = key;
            Caption = caption;
            Section = section;
        }
    }
}
