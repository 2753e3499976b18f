/*
 * Keeps a MappingConfig inside a workbook as a custom XML part tagged with
 * MappingConfig.XmlNamespace. LoadConfig parses the first part with that namespace, while
 * SaveConfig removes every such part before adding a fresh one, so at most one remains.
 */
using System;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        private static MappingConfig LoadConfig(dynamic workbook)
        {
            // Any failure, including one thrown by FromXml, is swallowed and gives null, the same
            // result as finding no part.
            try
            {
                dynamic parts = workbook.CustomXMLParts;
                // The parts collection is indexed from 1.
                for (int i = 1; i <= parts.Count; i++)
                {
                    dynamic part = parts.Item(i);
                    string namespaceUri = Convert.ToString(part.NamespaceURI, CultureInfo.InvariantCulture);
                    if (string.Equals(
                            namespaceUri,
                            MappingConfig.XmlNamespace,
                            StringComparison.Ordinal))
                        return MappingConfig.FromXml(Convert.ToString(part.XML, CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }

            return null;
        }

        private static void SaveConfig(dynamic workbook, MappingConfig config)
        {
            dynamic parts = workbook.CustomXMLParts;
            // Walking backwards keeps the indices of unvisited parts stable while matching parts
            // are deleted.
            for (int i = Convert.ToInt32(parts.Count); i >= 1; i--)
            {
                dynamic part = parts.Item(i);
                string namespaceUri = Convert.ToString(part.NamespaceURI, CultureInfo.InvariantCulture);
                if (string.Equals(
                        namespaceUri,
                        MappingConfig.XmlNamespace,
                        StringComparison.Ordinal))
                {
                    part.Delete();
                }
            }

            parts.Add(config.ToXml());
            // Clearing Saved marks the workbook as having unsaved changes.
            workbook.Saved = false;
        }
    }
}
