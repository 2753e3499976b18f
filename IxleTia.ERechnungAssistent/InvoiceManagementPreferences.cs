/*
 * Reads and writes settings in the "invoiceManagement" section of ScopedSettingsStore. The
 * scope-less Get uses the scope selected for that section, or Central if none is selected.
 */
namespace IxleTia.ERechnungAssistent
{
    internal static class InvoiceManagementPreferences
    {
        internal static string Get(string key, string fallback, dynamic workbook)
        {
            SettingsStorageScope scope = ScopedSettingsStore.GetSelectedScope("invoiceManagement", SettingsStorageScope.Central);
            return Get(key, fallback, workbook, scope);
        }

        internal static string Get(string key, string fallback, dynamic workbook, SettingsStorageScope scope)
        {
            // Only in Central scope is the caller's fallback first passed through
            // InvoiceJournalStore.GetSetting, and its result becomes the fallback for the scoped
            // lookup; other scopes use the caller's fallback as given.
            string effectiveFallback = scope == SettingsStorageScope.Central
                ? InvoiceJournalStore.GetSetting(key, fallback)
                : fallback;
            return ScopedSettingsStore.Get("invoiceManagement", key, effectiveFallback, workbook, scope);
        }

        internal static void Set(string key, string value, dynamic workbook, SettingsStorageScope scope)
        {
            ScopedSettingsStore.Set("invoiceManagement", key, value, workbook, scope);
        }
    }
}
