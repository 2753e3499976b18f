using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    // Gemeinsames Erscheinungsbild der Fenster: dasselbe Fenstersymbol wie im
    // Hauptprogramm und die Anbindung der Button-Verfuegbarkeit.
    internal static class BrandResources
    {
        private static Icon cachedIcon;

        // Das Symbol liegt neben der Programmdatei.
        internal static Icon AppIcon
        {
            get
            {
                // Only a successfully loaded icon is cached; while the file is missing or
                // unreadable, every access checks the disk again.
                if (cachedIcon != null) return cachedIcon;
                try
                {
                    String dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (dir != null)
                    {
                        String iconPfad = Path.Combine(dir, "tabellenfaktura.ico");
                        if (File.Exists(iconPfad)) cachedIcon = new Icon(iconPfad);
                    }
                }
                catch (Exception)
                {
                    // ohne Symbol arbeitet das Fenster trotzdem
                }
                return cachedIcon;
            }
        }

        internal static void Apply(Form form)
        {
            if (form == null) return;
            // Button handling is attached even when no icon is found.
            ButtonAvailability.Attach(form);
            Icon icon = AppIcon;
            // Without an icon the form keeps its own default icon and ShowIcon setting.
            if (icon != null)
            {
                form.Icon = icon;
                form.ShowIcon = true;
            }
        }
    }
}
