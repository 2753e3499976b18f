/*
 * Names two storage places for settings, central or per workbook, implicitly numbered 0 and 1.
 */
namespace IxleTia.ERechnungAssistent
{
    enum SettingsStorageScope
    {
        Central,
        Workbook
    }
}
