using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Outcome of one check: every message explains one missing or contradictory item in plain
    /// German, with the EN 16931 or XRechnung rule in brackets.
    /// </summary>
    internal sealed class InvoiceValidationResult
    {
        /// <summary>
        /// Filled by the validator in check order; IsValid only tests that the list is empty.
        /// </summary>
        public readonly List<string> Errors = new List<string>();

        public bool IsValid
        {
            get { return Errors.Count == 0; }
        }
    }

    /// <summary>
    /// Checks an invoice read from the workbook against the EN 16931 business rules that workbook
    /// data can break, and for XRechnung also against the German rules (BR-DE). The computed
    /// totals of InvoiceData are compared with the totals stated in the workbook.
    /// </summary>
    internal static class InvoiceValidator
    {
        private static readonly string[] KnownCategories = { "S", "Z", "E", "AE", "K", "G", "O", "L", "M" };
        // Categories whose VAT breakdown needs an exemption reason (BR-E-10, BR-AE-10, BR-IC-10,
        // BR-G-10, BR-O-10). The writer puts the reason on exactly these groups.
        internal static readonly string[] ExemptCategories = { "E", "AE", "K", "G", "O" };

        public static InvoiceValidationResult Validate(InvoiceData invoice)
        {
            // The default profile runs no BR-DE checks.
            return Validate(invoice, InvoiceXmlProfile.ZugferdEn16931);
        }

        public static InvoiceValidationResult Validate(InvoiceData invoice, InvoiceXmlProfile profile)
        {
            var result = new InvoiceValidationResult();
            List<string> errors = result.Errors;
            CheckDocument(invoice, errors);
            CheckParties(invoice, errors);
            CheckLines(invoice, errors);
            CheckTax(invoice, errors);
            CheckPayment(invoice, errors);
            CheckTotals(invoice, errors);
            // The XRechnung checks add to the EN 16931 checks; they do not replace them.
            if (profile == InvoiceXmlProfile.XRechnung) CheckXRechnung(invoice, errors);
            return result;
        }

        private static void CheckDocument(InvoiceData invoice, List<string> errors)
        {
            if (Blank(invoice.InvoiceNumber))
                errors.Add("Die Rechnungsnummer fehlt. Jede Rechnung braucht eine eindeutige Nummer (BR-02).");
            // DateTime.MinValue marks a date that was missing or could not be read.
            if (invoice.InvoiceDate == DateTime.MinValue)
                errors.Add("Das Rechnungsdatum fehlt oder ist kein gültiges Datum (BR-03).");
            if (!Regex.IsMatch(invoice.Currency ?? "", "^[A-Z]{3}$"))
                errors.Add("Die Währung fehlt oder ist kein dreistelliger Währungscode wie „EUR“ (BR-05).");
            if (invoice.IsCreditNote && Blank(invoice.PreviousInvoiceNumber))
                errors.Add("Bei einer Gutschrift fehlt die Nummer der ursprünglichen Rechnung, auf die sie sich bezieht.");
            if (invoice.BillingPeriodStart.HasValue && invoice.BillingPeriodEnd.HasValue
                && invoice.BillingPeriodEnd.Value < invoice.BillingPeriodStart.Value)
                errors.Add("Der Abrechnungszeitraum endet vor seinem Beginn. Bitte Beginn und Ende prüfen (BR-29).");
        }

        private static void CheckParties(InvoiceData invoice, List<string> errors)
        {
            CheckParty(invoice.Seller, "des Verkäufers", "BR-06", "BR-08", "BR-09", errors);
            CheckParty(invoice.Buyer, "des Käufers", "BR-07", "BR-10", "BR-11", errors);
            // Either identifier is enough here. Categories AE, K and G still require the VAT ID in
            // CheckTax, and O forbids it.
            if (Blank(invoice.Seller.VatId) && Blank(invoice.Seller.TaxNumber))
                errors.Add("Die USt-IdNr. oder die Steuernummer des Verkäufers fehlt. Eine der beiden Angaben ist Pflicht (BR-S-02).");
            if (!Blank(invoice.Seller.VatId) && !IsVatId(invoice.Seller.VatId))
                errors.Add("Die USt-IdNr. des Verkäufers muss mit dem Ländercode beginnen, zum Beispiel „DE123456789“ (BR-CO-09).");
            if (!Blank(invoice.Buyer.VatId) && !IsVatId(invoice.Buyer.VatId))
                errors.Add("Die USt-IdNr. des Käufers muss mit dem Ländercode beginnen, zum Beispiel „FR12345678901“ (BR-CO-09).");
        }

        private static void CheckParty(InvoiceParty party, string who, string nameRule, string addressRule, string countryRule, List<string> errors)
        {
            if (Blank(party.Name))
                errors.Add("Der Name " + who + " fehlt (" + nameRule + ").");
            // The address counts as missing only when street, postcode and city are all blank.
            // XRechnung checks city and postcode one by one.
            if (Blank(party.Street) && Blank(party.Postcode) && Blank(party.City))
                errors.Add("Die Anschrift " + who + " fehlt. Bitte Straße, Postleitzahl und Ort angeben (" + addressRule + ").");
            if (!Regex.IsMatch(party.CountryCode ?? "", "^[A-Z]{2}$"))
                errors.Add("Das Land " + who + " fehlt oder ist kein zweistelliger Ländercode wie „DE“ (" + countryRule + ").");
        }

        private static void CheckLines(InvoiceData invoice, List<string> errors)
        {
            if (invoice.Lines.Count == 0)
            {
                errors.Add("Die Rechnung enthält keine Position. Mindestens eine Rechnungsposition ist nötig (BR-16).");
                return;
            }

            foreach (InvoiceLine line in invoice.Lines)
            {
                string position = "In Position " + line.Id + " ";
                if (Blank(line.Description))
                    errors.Add(position + "fehlt die Bezeichnung der Leistung oder des Artikels (BR-25).");
                // Only zero is rejected. Negative quantities are allowed because returns are
                // entered that way, as the price message below says.
                if (line.Quantity == 0m)
                    errors.Add(position + "fehlt die Menge oder sie ist 0 (BR-22).");
                if (Blank(line.UnitCode))
                    errors.Add(position + "fehlt die Einheit oder sie ist unbekannt (BR-23).");
                if (line.UnitPrice < 0m)
                    errors.Add(position + "ist der Einzelpreis negativ. Preise dürfen nicht negativ sein; für Rückgaben die Menge negativ angeben (BR-27).");
            }
        }

        private static void CheckTax(InvoiceData invoice, List<string> errors)
        {
            bool needsReason = false;
            // Keys are trimmed and upper-cased, so " s" and "S" fall into one group. A null
            // category becomes "", which is not a known category and is reported as unknown.
            foreach (IGrouping<string, InvoiceLine> byCategory in invoice.Lines.GroupBy(line => (line.TaxCategory ?? "").Trim().ToUpperInvariant()))
            {
                string category = byCategory.Key;
                string positions = Positions(byCategory);
                if (!KnownCategories.Contains(category))
                {
                    errors.Add("Die Steuerkategorie „" + category + "“ (" + positions + ") ist unbekannt. Erlaubt sind S (Regelsatz), Z (Nullsatz), E (steuerbefreit), AE (Steuerschuldnerschaft des Leistungsempfängers), K (innergemeinschaftliche Lieferung), G (Ausfuhr) und O (nicht steuerbar) (BR-CO-04).");
                    // Lines in an unknown category are not checked further; their rate and VAT ID
                    // rules would only add follow-up messages.
                    continue;
                }

                if (category == "S" && byCategory.Any(line => line.TaxRate <= 0m))
                    errors.Add("Die Steuerkategorie S (Regelsatz) braucht einen Steuersatz über 0 % (" + Positions(byCategory.Where(line => line.TaxRate <= 0m)) + ") (BR-S-05).");
                // L and M are known categories but exempt from the 0 % rule. Every other known
                // category besides S must have the rate 0.
                if (category != "S" && category != "L" && category != "M" && byCategory.Any(line => line.TaxRate != 0m))
                    errors.Add("Die Steuerkategorie " + category + " verlangt den Steuersatz 0 %, angegeben ist ein anderer (" + Positions(byCategory.Where(line => line.TaxRate != 0m)) + ") (" + RateRule(category) + ").");
                if (ExemptCategories.Contains(category)) needsReason = true;

                if ((category == "AE" || category == "K" || category == "G") && Blank(invoice.Seller.VatId))
                    errors.Add("Für die Steuerkategorie " + category + " ist die USt-IdNr. des Verkäufers nötig; die Steuernummer genügt hier nicht (" + VatIdRule(category) + ").");
                if ((category == "AE" || category == "K") && Blank(invoice.Buyer.VatId))
                    errors.Add("Für die Steuerkategorie " + category + " ist die USt-IdNr. des Käufers nötig (" + VatIdRule(category) + ").");
                // Any one of the delivery date, period start or period end satisfies the rule.
                if (category == "K" && !invoice.DeliveryDate.HasValue && !invoice.BillingPeriodStart.HasValue && !invoice.BillingPeriodEnd.HasValue)
                    errors.Add("Bei einer innergemeinschaftlichen Lieferung (K) fehlt das Lieferdatum oder der Abrechnungszeitraum (BR-IC-11).");
                // O must cover the whole invoice. A group smaller than all the lines means other
                // categories are present.
                if (category == "O" && byCategory.Count() != invoice.Lines.Count)
                    errors.Add("Nicht steuerbare Positionen (O) dürfen nicht mit steuerbaren Positionen in einer Rechnung stehen. Bitte getrennte Rechnungen erstellen (BR-O-11).");
                if (category == "O" && (!Blank(invoice.Seller.VatId) || !Blank(invoice.Buyer.VatId)))
                    errors.Add("Eine Rechnung über nicht steuerbare Leistungen (O) darf keine USt-IdNr. enthalten; beim Verkäufer genügt die Steuernummer (BR-O-02).");
            }

            // Only one exemption reason exists per invoice, so this is reported once after all
            // groups, not once per category.
            if (needsReason && Blank(invoice.ExemptionReason))
                errors.Add("Der Grund der Steuerbefreiung fehlt, zum Beispiel „Steuerfreie innergemeinschaftliche Lieferung“ oder „Steuerschuldnerschaft des Leistungsempfängers“. Er ist für die Steuerkategorien E, AE, K, G und O Pflicht (BR-E-10).");
        }

        private static void CheckPayment(InvoiceData invoice, List<string> errors)
        {
            if (!Blank(invoice.PaymentIban) && !IsIban(invoice.PaymentIban))
                errors.Add("Die IBAN „" + invoice.PaymentIban + "“ ist ungültig: Die Prüfziffer stimmt nicht. Bitte die IBAN auf Tippfehler prüfen (BR-DE-19).");
            // A due date is needed only when something remains to be paid; zero or negative
            // amounts need none.
            if (invoice.DuePayable > 0m && !invoice.DueDate.HasValue)
                errors.Add("Das Fälligkeitsdatum fehlt. Bei einem offenen Betrag muss angegeben sein, bis wann zu zahlen ist (BR-CO-25).");
        }

        private static void CheckTotals(InvoiceData invoice, List<string> errors)
        {
            // The workbook may state the net before or after the document allowance and charge;
            // both are the invoice's own sums.
            if (invoice.WorkbookNetTotal.HasValue)
            {
                // Stated totals are rounded like the computed ones first, so digits past the money
                // precision in the workbook do not cause a mismatch.
                decimal stated = InvoiceData.RoundMoney(invoice.WorkbookNetTotal.Value);
                // Either sum is accepted. The message always quotes the tax basis as the computed
                // value.
                if (stated != invoice.LineTotal && stated != invoice.TaxBasisTotal)
                    errors.Add(Difference("Nettosumme", stated, invoice.TaxBasisTotal, invoice.Currency));
            }
            if (invoice.WorkbookTaxTotal.HasValue && InvoiceData.RoundMoney(invoice.WorkbookTaxTotal.Value) != invoice.TaxTotal)
                errors.Add(Difference("Umsatzsteuer", InvoiceData.RoundMoney(invoice.WorkbookTaxTotal.Value), invoice.TaxTotal, invoice.Currency));
            if (invoice.WorkbookGrandTotal.HasValue && InvoiceData.RoundMoney(invoice.WorkbookGrandTotal.Value) != invoice.GrandTotal)
                errors.Add(Difference("Gesamtsumme", InvoiceData.RoundMoney(invoice.WorkbookGrandTotal.Value), invoice.GrandTotal, invoice.Currency));
        }

        private static void CheckXRechnung(InvoiceData invoice, List<string> errors)
        {
            if (Blank(invoice.BuyerReference))
                errors.Add("Für die XRechnung fehlt die Leitweg-ID (Käuferreferenz). Sie wird vom Auftraggeber, zum Beispiel der Behörde, vorgegeben (BR-DE-15).");
            if (Blank(invoice.Seller.ContactName))
                errors.Add("Für die XRechnung fehlt der Name eines Ansprechpartners beim Verkäufer (BR-DE-5).");
            if (Blank(invoice.Seller.Phone))
                errors.Add("Für die XRechnung fehlt die Telefonnummer des Ansprechpartners beim Verkäufer (BR-DE-6).");
            if (Blank(invoice.Seller.Email))
                errors.Add("Für die XRechnung fehlt die E-Mail-Adresse des Ansprechpartners beim Verkäufer (BR-DE-7).");
            else if (!IsEmail(invoice.Seller.Email))
                errors.Add("Die E-Mail-Adresse des Verkäufers „" + invoice.Seller.Email.Trim() + "“ ist ungültig (BR-DE-28).");
            if (Blank(invoice.Seller.City))
                errors.Add("Für die XRechnung fehlt der Ort des Verkäufers (BR-DE-3).");
            if (Blank(invoice.Seller.Postcode))
                errors.Add("Für die XRechnung fehlt die Postleitzahl des Verkäufers (BR-DE-4).");
            if (Blank(invoice.Buyer.City))
                errors.Add("Für die XRechnung fehlt der Ort des Käufers (BR-DE-8).");
            if (Blank(invoice.Buyer.Postcode))
                errors.Add("Für die XRechnung fehlt die Postleitzahl des Käufers (BR-DE-9).");
            if (Blank(invoice.Buyer.Email))
                errors.Add("Für die XRechnung fehlt die E-Mail-Adresse des Käufers. Sie wird als elektronische Adresse des Empfängers eingetragen (BT-49).");
            // The only payment means the workbook can describe is a credit transfer to the IBAN.
            if (Blank(invoice.PaymentIban))
                errors.Add("Für die XRechnung fehlt die Zahlungsart: Bitte die IBAN für die Überweisung angeben (BR-DE-1).");
        }

        /// <summary>ISO 13616: the first four characters moved to the end, letters as 10…35, mod 97 = 1.</summary>
        internal static bool IsIban(string value)
        {
            string iban = (value ?? "").Replace(" ", "").ToUpperInvariant();
            // This pattern also guarantees that only A-Z and 0-9 reach the loop, so every digit
            // value lies in 0..35. It allows 15 to 34 characters once spaces are removed.
            if (!Regex.IsMatch(iban, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$")) return false;
            // Country code and check digits go to the end before the mod-97 test.
            string rearranged = iban.Substring(4) + iban.Substring(0, 4);
            int remainder = 0;
            foreach (char c in rearranged)
            {
                int digit = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
                // Letters stand for two decimal digits (10 to 35), so the remainder shifts by 100
                // for them and by 10 for digits. The remainder stays below 97, so the largest
                // intermediate is 96 * 100 + 35 = 9635, which fits an int. For example, with a
                // remainder of 5 and the letter 'B' (11), the next value is (5 * 100 + 11) % 97 =
                // 26.
                remainder = (remainder * (digit < 10 ? 10 : 100) + digit) % 97;
            }
            return remainder == 1;
        }

        private static bool IsVatId(string value)
        {
            // No upper-casing here, unlike the IBAN check, so "de123456789" fails.
            return Regex.IsMatch(value ?? "", "^[A-Z]{2}[A-Z0-9]{2,13}$");
        }

        private static bool IsEmail(string value)
        {
            return Regex.IsMatch((value ?? "").Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        }

        private static string VatIdRule(string category)
        {
            // K uses the IC rule prefix; the other categories use their own code, e.g. AE gives
            // "BR-AE-02".
            return category == "K" ? "BR-IC-02" : "BR-" + category + "-02";
        }

        private static string RateRule(string category)
        {
            switch (category)
            {
                case "Z": return "BR-Z-05";
                case "E": return "BR-E-05";
                case "AE": return "BR-AE-05";
                case "K": return "BR-IC-05";
                case "G": return "BR-G-05";
                // Only O reaches the default, because S, L, M and unknown categories never get
                // here.
                default: return "BR-O-05";
            }
        }

        private static string Difference(string label, decimal stated, decimal computed, string currency)
        {
            // German formatting: 1234.5 becomes "1.234,50".
            CultureInfo german = CultureInfo.GetCultureInfo("de-DE");
            return "Die " + label + " in der Arbeitsmappe (" + stated.ToString("N2", german) + " " + currency
                + ") weicht von der aus den Positionen berechneten (" + computed.ToString("N2", german) + " " + currency
                + ") ab. Bitte Formeln und Rundung prüfen (BR-CO-10 bis BR-CO-15).";
        }

        private static string Positions(IEnumerable<InvoiceLine> lines)
        {
            List<string> ids = lines.Select(line => line.Id).ToList();
            // Singular or plural label for the id list, e.g. "Positionen 2, 5".
            return (ids.Count == 1 ? "Position " : "Positionen ") + string.Join(", ", ids);
        }

        private static bool Blank(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
