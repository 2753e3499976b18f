using System.Data.SQLite;
using System.Security.Cryptography;

namespace IxleTia.ERechnungAssistent
{
    internal enum SettingsStorageScope
    {
        /// <summary>
        /// Central is 0, so an unset value defaults to central storage.
        /// </summary>
        Central = 0,
        Workbook = 1
    }
}
