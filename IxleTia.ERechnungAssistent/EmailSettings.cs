/*
 * Turns an e-invoice XML (Cross Industry Invoice element names) into an EmailInvoiceContext, keeps
 * the email subject and body templates, and fills those templates for one invoice. FromInvoiceXml
 * reads the invoice fields. EmailTemplateSettings loads and saves the templates through
 * ScopedSettingsStore, with the registry as a fallback. EmailTemplateEngine.Apply then swaps each
 * placeholder for the matching context value, and ValidRecipients checks an address list. The two
 * Outlook info classes are small holders whose ToString supplies the text shown for an account or
 * a signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;
using Microsoft.Win32;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Values for the template placeholders; every string field starts non-null, so a fresh
    /// instance fills all placeholders with "" or a default.
    /// </summary>
    internal sealed class EmailInvoiceContext
    {
        public string AttachmentPath = "";
        public string RecipientEmail = "";
        public string InvoiceNumber = "";
        public DateTime? InvoiceDate;
        public DateTime? DueDate;
        public string BuyerName = "";
        public string SellerName = "";
        public string Amount = "";
        public string Currency = "EUR";
        public string BuyerReference = "";
        public string DocumentType = "E-Rechnung";

        /// <summary>
        /// The document type comes from the file extension before any parsing: "invoice.xml" gives
        /// XRechnung, and "invoice.pdf" or no extension gives ZUGFeRD-Rechnung. Malformed XML makes
        /// XDocument.Parse throw, and nothing here catches it.
        /// </summary>
        public static EmailInvoiceContext FromInvoiceXml(string xml, string attachmentPath)
        {
            var context = new EmailInvoiceContext();
            context.AttachmentPath = attachmentPath ?? "";
            context.DocumentType = string.Equals(Path.GetExtension(context.AttachmentPath), ".xml", StringComparison.OrdinalIgnoreCase)
                ? "XRechnung"
                : "ZUGFeRD-Rechnung";
            // Blank XML yields a context holding only the path, the type and the EUR default.
            if (string.IsNullOrWhiteSpace(xml)) return context;

            var document = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            var root = document.Root;
            if (root == null) return context;

            // Lookups match the local name only and ignore namespaces. A missing parent passes
            // null down the chain, so each absent section leaves its fields as "" or null instead
            // of throwing.
            var exchanged = Descendant(root, "ExchangedDocument");
            context.InvoiceNumber = ChildValue(exchanged, "ID");
            context.InvoiceDate = ParseDate(Descendant(exchanged, "IssueDateTime"));

            var transaction = Descendant(root, "SupplyChainTradeTransaction");
            var agreement = Child(transaction, "ApplicableHeaderTradeAgreement");
            var settlement = Child(transaction, "ApplicableHeaderTradeSettlement");
            var seller = Child(agreement, "SellerTradeParty");
            var buyer = Child(agreement, "BuyerTradeParty");
            context.SellerName = ChildValue(seller, "Name");
            context.BuyerName = ChildValue(buyer, "Name");
            context.RecipientEmail = CommunicationEmail(buyer);
            context.BuyerReference = ChildValue(agreement, "BuyerReference");
            context.Currency = ChildValue(settlement, "InvoiceCurrencyCode");
            // A missing or blank currency code falls back to EUR.
            if (string.IsNullOrWhiteSpace(context.Currency)) context.Currency = "EUR";

            var terms = Child(settlement, "SpecifiedTradePaymentTerms");
            context.DueDate = ParseDate(Descendant(terms, "DueDateDateTime"));
            var summation = Child(settlement, "SpecifiedTradeSettlementHeaderMonetarySummation");
            // DuePayableAmount wins whenever the element exists, even if its text cannot be
            // parsed. GrandTotalAmount is used only when that element is absent.
            var amountNode = Child(summation, "DuePayableAmount") ?? Child(summation, "GrandTotalAmount");
            decimal amount;
            if (amountNode != null && decimal.TryParse(amountNode.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                // The amount is formatted as German N2: "1487.5" parses invariantly to 1487.5 and
                // prints as "1.487,50". An unparsable value leaves Amount as "".
                context.Amount = amount.ToString("N2", CultureInfo.GetCultureInfo("de-DE"));
            }
            return context;
        }

        /// <summary>
        /// Fixed sample with every field set, useful wherever a filled context is needed without an
        /// invoice file.
        /// </summary>
        public static EmailInvoiceContext Example()
        {
            return new EmailInvoiceContext
            {
                AttachmentPath = "Rechnung_RE-2026-100.pdf",
                RecipientEmail = "buchhaltung@beispielhandel.example",
                InvoiceNumber = "RE-2026-100",
                InvoiceDate = new DateTime(2026, 8, 12),
                DueDate = new DateTime(2026, 9, 11),
                BuyerName = "Beispielhandel Nord GmbH",
                SellerName = "Musterwerk Digital GmbH",
                Amount = "1.487,50",
                Currency = "EUR",
                BuyerReference = "04011000-12345-67",
                DocumentType = "ZUGFeRD-Rechnung",
            };
        }

        /// <summary>
        /// Returns the first direct child with the given local name; a null parent returns null, so
        /// calls can be chained without checks.
        /// </summary>
        private static XElement Child(XElement parent, string localName)
        {
            return parent == null ? null : parent.Elements().FirstOrDefault(item => item.Name.LocalName == localName);
        }

        /// <summary>
        /// Like Child, but searches the whole subtree and returns the first match in document
        /// order.
        /// </summary>
        private static XElement Descendant(XElement parent, string localName)
        {
            return parent == null ? null : parent.Descendants().FirstOrDefault(item => item.Name.LocalName == localName);
        }

        /// <summary>
        /// Value joins the text of all nested nodes; it is trimmed, and a missing element gives "".
        /// </summary>
        private static string ChildValue(XElement parent, string localName)
        {
            var item = Child(parent, localName);
            return item == null ? "" : (item.Value ?? "").Trim();
        }

        /// <summary>
        /// Takes the first communication element of either name anywhere under the party, then its
        /// URIID. A missing element at either step gives "".
        /// </summary>
        private static string CommunicationEmail(XElement party)
        {
            if (party == null) return "";
            var uri = party.Descendants().FirstOrDefault(item => item.Name.LocalName == "URIUniversalCommunication"
                                                                || item.Name.LocalName == "EmailURIUniversalCommunication");
            var value = Descendant(uri, "URIID");
            return value == null ? "" : (value.Value ?? "").Trim();
        }

        /// <summary>
        /// Reads the DateTimeString under the given element and accepts only the three exact
        /// layouts, so "20260812" becomes 12 Aug 2026. Any other layout, or a missing element,
        /// gives null.
        /// </summary>
        private static DateTime? ParseDate(XElement parent)
        {
            var value = Descendant(parent, "DateTimeString");
            if (value == null) return null;
            DateTime parsed;
            string text = (value.Value ?? "").Trim();
            if (DateTime.TryParseExact(text, new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;
            return null;
        }
    }

    /// <summary>
    /// Email profile: sending account, subject and body templates, message format and signature
    /// choice.
    /// </summary>
    internal sealed class EmailTemplateSettings
    {
        public string AccountKey = "";
        public string SubjectTemplate = DefaultSubject;
        public string BodyTemplate = DefaultBody;
        public string MessageFormat = DefaultMessageFormat;
        public string SignatureMode = DefaultSignatureMode;
        public string SignatureName = "";

        private const string RegistryPath = @"Software\IxleTia GmbH\TabellenFaktur\Email";
        public const string DefaultSubject = "{Dokumentart} {Rechnungsnummer} vom {Rechnungsdatum}";
        public const string DefaultBody = "Guten Tag,\r\n\r\n" +
                                          "anbei erhalten Sie unsere {Dokumentart} {Rechnungsnummer} vom {Rechnungsdatum} über {Betrag} {Währung}.\r\n\r\n" +
                                          "Bitte überweisen Sie den Rechnungsbetrag bis zum {Fälligkeitsdatum}.\r\n\r\n" +
                                          "Vielen Dank.\r\n\r\n";
        public const string DefaultMessageFormat = "outlook";
        public const string DefaultSignatureMode = "automatic";

        public static EmailTemplateSettings Load()
        {
            return Load(null, SettingsStorageScope.Central);
        }

        /// <summary>
        /// The stored XML profile comes first. If it is missing, or FromXml throws on it, workbook
        /// scope returns defaults. Other scopes read each value from the registry with its own
        /// default, and any registry error returns whatever was filled so far.
        /// </summary>
        public static EmailTemplateSettings Load(object workbook, SettingsStorageScope scope)
        {
            var settings = new EmailTemplateSettings();
            string xml = ScopedSettingsStore.Get("email", "profile.xml", "", workbook, scope);
            if (!String.IsNullOrWhiteSpace(xml))
            {
                try { return FromXml(xml); }
                catch { }
            }
            if (scope == SettingsStorageScope.Workbook) return settings;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    if (key == null) return settings;
                    settings.AccountKey = Convert.ToString(key.GetValue("AccountKey", ""), CultureInfo.InvariantCulture) ?? "";
                    settings.SubjectTemplate = Convert.ToString(key.GetValue("SubjectTemplate", DefaultSubject), CultureInfo.InvariantCulture) ?? DefaultSubject;
                    settings.BodyTemplate = Convert.ToString(key.GetValue("BodyTemplate", DefaultBody), CultureInfo.InvariantCulture) ?? DefaultBody;
                    settings.MessageFormat = Convert.ToString(key.GetValue("MessageFormat", DefaultMessageFormat), CultureInfo.InvariantCulture) ?? DefaultMessageFormat;
                    settings.SignatureMode = Convert.ToString(key.GetValue("SignatureMode", DefaultSignatureMode), CultureInfo.InvariantCulture) ?? DefaultSignatureMode;
                    settings.SignatureName = Convert.ToString(key.GetValue("SignatureName", ""), CultureInfo.InvariantCulture) ?? "";
                }
            }
            catch { }
            return settings;
        }

        public void Save()
        {
            Save(null, SettingsStorageScope.Central);
        }

        /// <summary>
        /// Only the scoped XML is written and the registry is left alone, so after a save the next
        /// Load takes the XML path.
        /// </summary>
        public void Save(object workbook, SettingsStorageScope scope)
        {
            ScopedSettingsStore.Set("email", "profile.xml", ToXml(), workbook, scope);
        }

        /// <summary>
        /// Blank subject, body, format or mode are written as their defaults, so a saved profile
        /// never stores them empty. AccountKey and SignatureName may stay empty.
        /// </summary>
        private string ToXml()
        {
            var root = new XElement("EmailSettings",
                new XElement("AccountKey", AccountKey ?? ""),
                new XElement("SubjectTemplate", string.IsNullOrWhiteSpace(SubjectTemplate) ? DefaultSubject : SubjectTemplate),
                new XElement("BodyTemplate", string.IsNullOrWhiteSpace(BodyTemplate) ? DefaultBody : BodyTemplate),
                new XElement("MessageFormat", string.IsNullOrWhiteSpace(MessageFormat) ? DefaultMessageFormat : MessageFormat),
                new XElement("SignatureMode", string.IsNullOrWhiteSpace(SignatureMode) ? DefaultSignatureMode : SignatureMode),
                new XElement("SignatureName", SignatureName ?? ""));
            return new XDocument(root).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// A root other than EmailSettings throws InvalidDataException, which Load catches before
        /// falling back. An absent element takes its default, but an element present with empty
        /// text keeps "", because reading does no blank check.
        /// </summary>
        private static EmailTemplateSettings FromXml(string xml)
        {
            var document = XDocument.Parse(xml, LoadOptions.None);
            var root = document.Root;
            if (root == null || root.Name.LocalName != "EmailSettings")
                throw new InvalidDataException("Unbekannte E-Mail-Einstellung.");
            Func<string, string, string> value = (name, fallback) =>
            {
                var item = root.Elements().FirstOrDefault(child => child.Name.LocalName == name);
                return item == null ? fallback : item.Value;
            };
            return new EmailTemplateSettings
            {
                AccountKey = value("AccountKey", ""),
                SubjectTemplate = value("SubjectTemplate", DefaultSubject),
                BodyTemplate = value("BodyTemplate", DefaultBody),
                MessageFormat = value("MessageFormat", DefaultMessageFormat),
                SignatureMode = value("SignatureMode", DefaultSignatureMode),
                SignatureName = value("SignatureName", "")
            };
        }

        /// <summary>
        /// Deletes only the registry fallback, tolerating a missing key and ignoring errors; a
        /// stored XML profile stays and still wins in Load.
        /// </summary>
        public static void Reset()
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); }
            catch { }
        }
    }

    internal static class EmailTemplateEngine
    {
        /// <summary>
        /// Same keys as the dictionary in Apply; a new placeholder has to be added to both.
        /// </summary>
        public static readonly string[] Placeholders = new[]
        {
            "{Rechnungsnummer}", "{Rechnungsdatum}", "{Fälligkeitsdatum}", "{Empfänger}", "{Verkäufer}",
            "{Betrag}", "{Währung}", "{Dokumentart}", "{Leitweg-ID}", "{Dateiname}"
        };

        /// <summary>
        /// A null context becomes an empty one: dates empty, currency EUR, type E-Rechnung.
        /// Matching ignores case, so "{rechnungsnummer}" is filled too. Unknown braces stay as
        /// written.
        /// </summary>
        public static string Apply(string template, EmailInvoiceContext context)
        {
            context = context ?? new EmailInvoiceContext();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "{Rechnungsnummer}", context.InvoiceNumber },
                { "{Rechnungsdatum}", Date(context.InvoiceDate) },
                { "{Fälligkeitsdatum}", Date(context.DueDate) },
                { "{Empfänger}", context.BuyerName },
                { "{Verkäufer}", context.SellerName },
                { "{Betrag}", context.Amount },
                { "{Währung}", context.Currency },
                { "{Dokumentart}", context.DocumentType },
                { "{Leitweg-ID}", context.BuyerReference },
                { "{Dateiname}", Path.GetFileName(context.AttachmentPath ?? "") }
            };
            // A null template gives "". Each key is replaced across the whole text before the next
            // key.
            string result = template ?? "";
            foreach (var pair in values)
                result = ReplaceIgnoreCase(result, pair.Key, pair.Value ?? "");
            return result;
        }

        public static bool ValidRecipients(string value)
        {
            var parts = (value ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            foreach (var part in parts)
            {
                try { new MailAddress(part.Trim()); }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// German day.month.year, for example 11.09.2026; null gives "".
        /// </summary>
        private static string Date(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) : "";
        }

        /// <summary>
        /// The search resumes after the inserted text, so a replacement that contains oldValue is
        /// not searched again. For example, "{Betrag}/{BETRAG}" with "10" becomes "10/10".
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string oldValue, string newValue)
        {
            int index = 0;
            while ((index = text.IndexOf(oldValue, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                text = text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
                index += newValue.Length;
            }
            return text;
        }
    }

    /// <summary>
    /// Outlook account entry; ToString returns Caption so a list shows the caption while Key
    /// travels with the item.
    /// </summary>
    internal sealed class OutlookAccountInfo
    {
        public string Key = "";
        public string Caption = "";
        public override string ToString() { return Caption; }
    }

    /// <summary>
    /// Outlook signature entry; ToString returns Name for display in a list.
    /// </summary>
    internal sealed class OutlookSignatureInfo
    {
        public string Name = "";
        public override string ToString() { return Name; }
    }
}
