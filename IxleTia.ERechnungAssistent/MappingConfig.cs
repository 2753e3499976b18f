using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Where the invoice lives in the workbook: one FieldMapping per field key, the sheet, the
    /// line range and its columns, and the defaults for what the sheet does not say. Kept as XML
    /// in a workbook custom XML part or in the central store.
    /// </summary>
    internal sealed class MappingConfig
    {
        internal const string XmlNamespace = "urn:ixletia:erechnung-assistent:config:v1";

        // Blank means the active sheet.
        public string SheetName = "";
        public string DocumentKind = "invoice";
        public string Currency = "EUR";
        public int LineStartRow;
        public int LineEndRow;
        // Column letters such as "H" or "AC"; the optional columns stay blank when unused.
        public string LineDescriptionColumn = "";
        public string LineQuantityColumn = "";
        public string LineUnitColumn = "";
        public string LineUnitPriceColumn = "";
        public string LineTaxRateColumn = "";
        public string LineTaxCategoryColumn = "";
        public string LineProductIdColumn = "";
        public decimal DefaultTaxRate = 19m;
        public string DefaultTaxCategory = "S";

        private readonly Dictionary<string, FieldMapping> fields = new Dictionary<string, FieldMapping>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The mapping of one field key. Never null: an unknown key gets an empty mapping that is
        /// kept, so setting its Address or Constant changes this configuration.
        /// </summary>
        public FieldMapping Get(string key)
        {
            key = key ?? "";
            FieldMapping field;
            if (!fields.TryGetValue(key, out field))
            {
                field = new FieldMapping();
                fields[key] = field;
            }

            return field;
        }

        /// <summary>
        /// The layout that ExcelInvoiceReader.LooksLikeIxleTiaTemplate recognises: the labels
        /// "Rechnungsnummer:" in L21 and "Rechnungsdatum:" in U21 with their values below them,
        /// the line header in row 26 (Bezeichnung in H, Menge in Y, Einzelpreis in AI) and the
        /// lines in rows 27 to 48 with the unit in AC. The active sheet is read.
        /// </summary>
        public static MappingConfig CreateIxleTiaTemplate()
        {
            var config = new MappingConfig();
            config.Get("InvoiceNumber").Address = "L22";
            config.Get("InvoiceDate").Address = "U22";
            config.LineStartRow = 27;
            config.LineEndRow = 48;
            config.LineDescriptionColumn = "H";
            config.LineQuantityColumn = "Y";
            config.LineUnitColumn = "AC";
            config.LineUnitPriceColumn = "AI";
            return config;
        }

        public string ToXml()
        {
            XNamespace ns = XmlNamespace;
            var root = new XElement(ns + "Mapping",
                new XAttribute("version", "1"),
                new XElement(ns + "Sheet", SheetName ?? ""),
                new XElement(ns + "DocumentKind", DocumentKind ?? ""),
                new XElement(ns + "Currency", Currency ?? ""),
                new XElement(ns + "DefaultTaxRate", DefaultTaxRate.ToString(CultureInfo.InvariantCulture)),
                new XElement(ns + "DefaultTaxCategory", DefaultTaxCategory ?? ""),
                new XElement(ns + "Lines",
                    new XAttribute("startRow", LineStartRow.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("endRow", LineEndRow.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("description", LineDescriptionColumn ?? ""),
                    new XAttribute("quantity", LineQuantityColumn ?? ""),
                    new XAttribute("unit", LineUnitColumn ?? ""),
                    new XAttribute("unitPrice", LineUnitPriceColumn ?? ""),
                    new XAttribute("taxRate", LineTaxRateColumn ?? ""),
                    new XAttribute("taxCategory", LineTaxCategoryColumn ?? ""),
                    new XAttribute("productId", LineProductIdColumn ?? "")));
            // Only fields that say something are written; the rest read back as empty mappings.
            foreach (KeyValuePair<string, FieldMapping> pair in fields.Where(pair => pair.Value.HasValue || !string.IsNullOrWhiteSpace(pair.Value.Transform)))
            {
                root.Add(new XElement(ns + "Field",
                    new XAttribute("key", pair.Key),
                    new XAttribute("address", pair.Value.Address ?? ""),
                    new XAttribute("constant", pair.Value.Constant ?? ""),
                    new XAttribute("transform", pair.Value.Transform ?? "")));
            }

            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads what ToXml wrote. Missing elements keep their defaults; XML that does not parse
        /// or a root outside the config namespace throws.
        /// </summary>
        public static MappingConfig FromXml(string xml)
        {
            XDocument document = XDocument.Parse(xml ?? "");
            XNamespace ns = XmlNamespace;
            XElement root = document.Root;
            if (root == null || root.Name.Namespace != ns)
                throw new FormatException("Die gespeicherte Zuordnung hat ein unbekanntes Format.");

            var config = new MappingConfig();
            config.SheetName = Text(root.Element(ns + "Sheet"), config.SheetName);
            config.DocumentKind = Text(root.Element(ns + "DocumentKind"), config.DocumentKind);
            config.Currency = Text(root.Element(ns + "Currency"), config.Currency);
            config.DefaultTaxCategory = Text(root.Element(ns + "DefaultTaxCategory"), config.DefaultTaxCategory);
            decimal rate;
            if (decimal.TryParse(Text(root.Element(ns + "DefaultTaxRate"), ""), NumberStyles.Number, CultureInfo.InvariantCulture, out rate))
                config.DefaultTaxRate = rate;

            XElement lines = root.Element(ns + "Lines");
            if (lines != null)
            {
                config.LineStartRow = Number((string)lines.Attribute("startRow"));
                config.LineEndRow = Number((string)lines.Attribute("endRow"));
                config.LineDescriptionColumn = (string)lines.Attribute("description") ?? "";
                config.LineQuantityColumn = (string)lines.Attribute("quantity") ?? "";
                config.LineUnitColumn = (string)lines.Attribute("unit") ?? "";
                config.LineUnitPriceColumn = (string)lines.Attribute("unitPrice") ?? "";
                config.LineTaxRateColumn = (string)lines.Attribute("taxRate") ?? "";
                config.LineTaxCategoryColumn = (string)lines.Attribute("taxCategory") ?? "";
                config.LineProductIdColumn = (string)lines.Attribute("productId") ?? "";
            }

            foreach (XElement element in root.Elements(ns + "Field"))
            {
                string key = (string)element.Attribute("key");
                if (string.IsNullOrWhiteSpace(key)) continue;
                FieldMapping field = config.Get(key);
                field.Address = (string)element.Attribute("address") ?? "";
                field.Constant = (string)element.Attribute("constant") ?? "";
                field.Transform = (string)element.Attribute("transform") ?? "";
            }

            return config;
        }

        private static string Text(XElement element, string fallback)
        {
            return element == null ? fallback : element.Value;
        }

        private static int Number(string value)
        {
            int number;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }

    /// <summary>
    /// Where one field's value comes from: a cell address (optionally "'Blatt'!A1") or a fixed
    /// constant, which wins when both are set. Transform names a conversion of the text read.
    /// </summary>
    internal sealed class FieldMapping
    {
        public string Address = "";
        public string Constant = "";
        public string Transform = "";

        public bool HasValue
        {
            get { return !string.IsNullOrWhiteSpace(Address) || !string.IsNullOrWhiteSpace(Constant); }
        }
    }
}
