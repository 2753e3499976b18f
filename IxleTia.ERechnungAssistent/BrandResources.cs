/*
 * Loads the application icon from an .ico file beside the executing assembly, caches it, and
 * applies it to forms after passing them to ButtonAvailability.Attach.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal static class BrandResources
    {
        private static Icon cachedIcon;

        internal static Icon AppIcon
        {
            get
            {
                // A failed or missing load leaves the cache null, so later calls retry the file
                // lookup.
                if (cachedIcon != null) return cachedIcon;
                try
                {
                    string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string iconPath = Path.Combine(folder, "tabellenfaktura.ico");
                    // Any exception while locating or reading the icon is swallowed below, so the
                    // getter returns null instead of throwing.
                    if (File.Exists(iconPath)) cachedIcon = new Icon(iconPath);
                }
                catch { }
                return cachedIcon;
            }
        }

        internal static void Apply(Form form)
        {
            if (form == null) return;
            ButtonAvailability.Attach(form);
            Icon icon = AppIcon;
            if (icon != null)
            {
                form.Icon = icon;
                form.ShowIcon = true;
            }
        }
    }
}
