/*
 * Loads, detects, saves and applies the cell mapping for invoice fields. The selected "mapping"
 * storage scope decides whether the config is read from and written to the workbook or the central
 * store, and when nothing loads, a config is detected from the active sheet. WriteMappedValue
 * resolves a field key through that config to a cell address and writes the value there.
 */
using System;
using System.Globalization;

namespace IxleTia.ERechnungAssistent
{
    internal sealed partial class ExcelInvoiceReader
    {
        public MappingConfig LoadOrDetectConfig()
        {
            dynamic workbook = RequireWorkbook();
            SettingsStorageScope scope = ScopedSettingsStore.GetSelectedScope(
                "mapping", SettingsStorageScope.Workbook);
            // A null result from either source falls back to detection below.
            MappingConfig loaded = scope == SettingsStorageScope.Workbook
                ? LoadConfig(workbook)
                : LoadCentralConfig();
            return loaded ?? DetectConfig(workbook);
        }

        public MappingConfig DetectConfig(dynamic workbook)
        {
            dynamic sheet = workbook.ActiveSheet;
            // A recognised template returns the built-in template config, skipping label scanning
            // and the active sheet's name.
            if (LooksLikeIxleTiaTemplate(sheet)) return MappingConfig.CreateIxleTiaTemplate();

            var config = new MappingConfig();
            // Later writes whose address has no sheet prefix look up the sheet by this name.
            config.SheetName = Convert.ToString(sheet.Name, CultureInfo.CurrentCulture);
            AutoMapCommonLabels(sheet, config);
            return config;
        }

        public void SaveConfig(MappingConfig config)
        {
            dynamic workbook = RequireWorkbook();
            SettingsStorageScope scope = ScopedSettingsStore.GetSelectedScope(
                "mapping", SettingsStorageScope.Workbook);
            if (scope == SettingsStorageScope.Workbook)
                SaveConfig(workbook, config);
            else
                ScopedSettingsStore.Set("mapping", "config.xml", config.ToXml(), workbook, SettingsStorageScope.Central);
        }

        // Empty/unreadable content yields null so detection runs.
        private static MappingConfig LoadCentralConfig()
        {
            try
            {
                string content = ScopedSettingsStore.Get("mapping", "config.xml", "",
                    null, SettingsStorageScope.Central);
                return string.IsNullOrWhiteSpace(content) ? null : MappingConfig.FromXml(content);
            }
            catch { return null; }
        }

        public void WriteMappedValue(MappingConfig config, string key, object value)
        {
            if (config == null) throw new ArgumentNullException("config");
            FieldMapping field = config.Get(key);
            // A missing or blank address stops with a user-facing message rather than writing to
            // an arbitrary cell.
            if (field == null || string.IsNullOrWhiteSpace(field.Address))
                throw new InvalidOperationException("Das Excel-Feld „" + key + "“ ist noch keiner Zelle zugeordnet.");

            dynamic workbook = RequireWorkbook();
            string address = field.Address.Trim();
            string sheetName = config.SheetName;

            // Adressen der Form „Blattname!A1“ geben das Blatt selbst an;
            // es hat dann Vorrang vor dem konfigurierten Blatt.
            int separator = address.LastIndexOf('!');
            if (separator >= 0)
            {
                // LastIndexOf keeps a '!' inside the sheet name intact. For example,
                // "'O''Neil'!B4" gives sheet O'Neil and address B4.
                sheetName = address.Substring(0, separator).Trim().Trim('\'').Replace("''", "'");
                address = address.Substring(separator + 1);
            }

            dynamic sheet = GetSheet(workbook, sheetName);
            sheet.Range[address].Value2 = value;
        }
    }
}
