/*
 * Tests InvoiceValidator against a complete sample invoice and against copies that each break one
 * rule. SampleInvoices.Complete builds an invoice that passes both the base check and the
 * XRechnung check, and the export tests also build XML from it. Its helpers fill a party's address
 * and compute each line's net amount with InvoiceData.RoundMoney. The first theory breaks one EN
 * 16931 rule per case and expects the base check to fail with the matching German message. The
 * second breaks one XRechnung-only rule and expects the base check to pass while the XRechnung
 * check reports exactly that one error.
 */
using System;
using System.Linq;
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    internal static class SampleInvoices
    {
        /// <summary>
        /// A complete invoice with 19 % and 7 % lines, a document allowance and charge, a
        /// prepayment and workbook totals that match the computed ones.
        /// </summary>
        internal static InvoiceData Complete()
        {
            var invoice = new InvoiceData
            {
                InvoiceNumber = "RE-2026-100",
                InvoiceDate = new DateTime(2026, 8, 12),
                DeliveryDate = new DateTime(2026, 8, 10),
                DueDate = new DateTime(2026, 9, 11),
                BuyerReference = "04011000-12345-67",
                PurchaseOrderReference = "B-4711",
                PaymentIban = "DE89370400440532013000",
                PaymentBic = "COBADEFFXXX",
                PaymentAccountName = "Musterwerk Digital GmbH",
                PaymentReference = "RE-2026-100",
                DocumentAllowance = 10m,
                DocumentCharge = 5m,
                PrepaidAmount = 100m,
                WorkbookNetTotal = 494.89m,
                WorkbookTaxTotal = 88.10m,
                WorkbookGrandTotal = 582.99m
            };
            // Seller and buyer both get country DE; the seller's tax number, phone and contact are
            // the fields the XRechnung cases below remove one at a time.
            Party(invoice.Seller, "Musterwerk Digital GmbH", "Hafenstraße 1", "20457", "Hamburg", "rechnung@musterwerk.example");
            invoice.Seller.VatId = "DE123456789";
            invoice.Seller.TaxNumber = "22/815/08150";
            invoice.Seller.Phone = "+49 40 123456";
            invoice.Seller.ContactName = "Erika Muster";
            Party(invoice.Buyer, "Beispielhandel Nord GmbH", "Am Markt 5", "24103", "Kiel", "buchhaltung@beispielhandel.example");
            // HUR and C62 are UN/ECE unit codes for hour and piece.
            invoice.Lines.Add(Line("1", "Beratung", 3m, "HUR", 120m, 19m));
            invoice.Lines.Add(Line("2", "Fachbuch", 2m, "C62", 24.95m, 7m));
            invoice.Lines.Add(Line("3", "Softwarelizenz", 1m, "C62", 89.99m, 19m));
            return invoice;
        }

        private static void Party(InvoiceParty party, string name, string street, string postcode, string city, string email)
        {
            party.Name = name;
            party.Street = street;
            party.Postcode = postcode;
            party.City = city;
            // Every party built here is in DE.
            party.CountryCode = "DE";
            party.Email = email;
        }

        private static InvoiceLine Line(string id, string description, decimal quantity, string unit, decimal price, decimal rate)
        {
            // The net amount is the rounded product, for example 2 × 24.95 = 49.90.
            return new InvoiceLine
            {
                Id = id, Description = description, Quantity = quantity, UnitCode = unit, UnitPrice = price,
                TaxRate = rate, TaxCategory = "S", NetAmount = InvoiceData.RoundMoney(quantity * price)
            };
        }
    }

    public class InvoiceValidatorTests
    {
        [Fact]
        public void CompleteInvoicePassesBothProfiles()
        {
            InvoiceData invoice = SampleInvoices.Complete();

            // Validate without a profile is the base EN 16931 check; requiring an empty Errors
            // list rules out any error, not just a failing result.
            Assert.Empty(InvoiceValidator.Validate(invoice).Errors);
            Assert.True(InvoiceValidator.Validate(invoice, InvoiceXmlProfile.XRechnung).IsValid);
        }

        [Theory]
        [InlineData("number", "Rechnungsnummer fehlt")]
        [InlineData("date", "Rechnungsdatum fehlt")]
        [InlineData("currency", "Währung fehlt oder ist kein dreistelliger")]
        [InlineData("sellername", "Name des Verkäufers fehlt")]
        [InlineData("buyeraddress", "Anschrift des Käufers fehlt")]
        [InlineData("country", "Land des Käufers fehlt")]
        [InlineData("sellertax", "USt-IdNr. oder die Steuernummer des Verkäufers fehlt")]
        [InlineData("vatformat", "USt-IdNr. des Käufers muss mit dem Ländercode beginnen")]
        [InlineData("nolines", "keine Position")]
        [InlineData("line", "In Position 2 fehlt die Menge")]
        [InlineData("unit", "In Position 1 fehlt die Einheit oder sie ist unbekannt")]
        [InlineData("price", "In Position 1 ist der Einzelpreis negativ")]
        [InlineData("category", "Steuerkategorie „X“ (Position 1) ist unbekannt")]
        [InlineData("standardrate", "S (Regelsatz) braucht einen Steuersatz über 0 % (Position 3)")]
        [InlineData("zerorate", "Steuerkategorie Z verlangt den Steuersatz 0 %")]
        [InlineData("exemption", "Grund der Steuerbefreiung fehlt")]
        [InlineData("reversecharge", "Steuerkategorie AE ist die USt-IdNr. des Käufers nötig")]
        [InlineData("notsubject", "Nicht steuerbare Positionen (O) dürfen nicht mit steuerbaren")]
        [InlineData("iban", "Prüfziffer stimmt nicht")]
        [InlineData("creditnote", "Nummer der ursprünglichen Rechnung")]
        [InlineData("period", "Abrechnungszeitraum endet vor seinem Beginn")]
        [InlineData("due", "Fälligkeitsdatum fehlt")]
        [InlineData("nettotal", "Die Nettosumme in der Arbeitsmappe (494,90 EUR)")]
        [InlineData("grandtotal", "Die Gesamtsumme in der Arbeitsmappe (583,00 EUR)")]
        public void EachEn16931RuleFailsWithItsExplanation(string breach, string message)
        {
            InvoiceData invoice = SampleInvoices.Complete();
            // Each case changes one field or field group of a fresh sample, so the expected
            // message follows from that change alone.
            switch (breach)
            {
                // A number of spaces only counts as missing.
                case "number": invoice.InvoiceNumber = " "; break;
                // DateTime.MinValue is how an unset invoice date is given.
                case "date": invoice.InvoiceDate = DateTime.MinValue; break;
                case "currency": invoice.Currency = "Euro"; break;
                case "sellername": invoice.Seller.Name = ""; break;
                case "buyeraddress": invoice.Buyer.Street = ""; invoice.Buyer.Postcode = ""; invoice.Buyer.City = ""; break;
                case "country": invoice.Buyer.CountryCode = ""; break;
                case "sellertax": invoice.Seller.VatId = ""; invoice.Seller.TaxNumber = ""; break;
                // A buyer VAT ID without a leading country code.
                case "vatformat": invoice.Buyer.VatId = "123456789"; break;
                case "nolines": invoice.Lines.Clear(); break;
                // Lines[1] is reported as position 2: positions are counted from 1.
                case "line": invoice.Lines[1].Quantity = 0m; break;
                // "Stk." passed through TextConversion.UnitCode does not yield a unit code the
                // validator accepts.
                case "unit": invoice.Lines[0].UnitCode = TextConversion.UnitCode("Stk."); break;
                case "price": invoice.Lines[0].UnitPrice = -120m; break;
                case "category": invoice.Lines[0].TaxCategory = "X"; break;
                case "standardrate": invoice.Lines[2].TaxRate = 0m; break;
                // Category Z while the line keeps its 7 % rate.
                case "zerorate": invoice.Lines[1].TaxCategory = "Z"; break;
                // Category E at 0 % but without an exemption reason.
                case "exemption": invoice.Lines[1].TaxCategory = "E"; invoice.Lines[1].TaxRate = 0m; break;
                // AE with a reason, but the sample buyer has no VAT ID.
                case "reversecharge": invoice.Lines[1].TaxCategory = "AE"; invoice.Lines[1].TaxRate = 0m; invoice.ExemptionReason = "Steuerschuldnerschaft des Leistungsempfängers"; break;
                // O on one line while the other lines stay taxable under S.
                case "notsubject": invoice.Lines[1].TaxCategory = "O"; invoice.Lines[1].TaxRate = 0m; invoice.ExemptionReason = "Nicht steuerbar"; break;
                // Only the last digit changes, so the IBAN check digits no longer match.
                case "iban": invoice.PaymentIban = "DE89370400440532013001"; break;
                // A credit note without the number of the original invoice.
                case "creditnote": invoice.DocumentKind = "creditnote"; break;
                case "period": invoice.BillingPeriodStart = new DateTime(2026, 8, 31); invoice.BillingPeriodEnd = new DateTime(2026, 8, 1); break;
                case "due": invoice.DueDate = null; break;
                // One cent above the computed 494.89; the message shows the workbook value in
                // German format.
                case "nettotal": invoice.WorkbookNetTotal = 494.90m; break;
                // Half a cent off: the message shows 583,00 EUR, so the workbook total is rounded
                // to cents before being compared with 582.99 and reported.
                case "grandtotal": invoice.WorkbookGrandTotal = 582.995m; break;
            }

            InvoiceValidationResult result = InvoiceValidator.Validate(invoice);

            Assert.False(result.IsValid);
            // Errors may hold several messages; the case passes when any one contains the expected
            // text.
            Assert.Contains(result.Errors, error => error.Contains(message));
        }

        [Theory]
        [InlineData("buyerreference", "Leitweg-ID")]
        [InlineData("contact", "Name eines Ansprechpartners")]
        [InlineData("phone", "Telefonnummer des Ansprechpartners")]
        [InlineData("email", "E-Mail-Adresse des Ansprechpartners")]
        [InlineData("city", "Ort des Verkäufers")]
        [InlineData("postcode", "Postleitzahl des Verkäufers")]
        [InlineData("buyeremail", "E-Mail-Adresse des Käufers")]
        [InlineData("payment", "fehlt die Zahlungsart")]
        public void EachXRechnungRuleFailsOnlyTheXRechnungCheck(string breach, string message)
        {
            InvoiceData invoice = SampleInvoices.Complete();
            switch (breach)
            {
                // The base check accepts an empty buyer reference; XRechnung requires it as the
                // Leitweg-ID.
                case "buyerreference": invoice.BuyerReference = ""; break;
                case "contact": invoice.Seller.ContactName = ""; break;
                case "phone": invoice.Seller.Phone = ""; break;
                case "email": invoice.Seller.Email = ""; break;
                case "city": invoice.Seller.City = ""; break;
                case "postcode": invoice.Seller.Postcode = ""; break;
                case "buyeremail": invoice.Buyer.Email = ""; break;
                // Without an IBAN the base check passes, but XRechnung reports the missing payment
                // means.
                case "payment": invoice.PaymentIban = ""; break;
            }

            // The base check passes, and the XRechnung check yields exactly one error, so each
            // case trips no other rule.
            Assert.True(InvoiceValidator.Validate(invoice).IsValid);
            Assert.Contains(message, Assert.Single(InvoiceValidator.Validate(invoice, InvoiceXmlProfile.XRechnung).Errors));
        }
    }
}
