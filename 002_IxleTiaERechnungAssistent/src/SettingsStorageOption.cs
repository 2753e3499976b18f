using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    // Eine Wahlmöglichkeit des Einstellungsspeichers: der Speicherbereich der
    // Einstellungen und die angezeigte Beschriftung.
    internal sealed class SettingsStorageOption
    {
        internal readonly SettingsStorageScope Scope;
        internal readonly String Caption;

        internal SettingsStorageOption(SettingsStorageScope scope, String caption)
        {
            Scope = scope;
            Caption = caption;
        }

        /// <summary>
        /// List controls such as a ComboBox display an item's ToString, so the user sees the
        /// caption.
        /// </summary>
        public override String ToString()
        {
            return Caption;
        }
    }
}
