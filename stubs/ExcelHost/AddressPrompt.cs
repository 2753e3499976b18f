// Stand-in for Microsoft Excel as the add-in's host, used to run the add-in on Linux/Mono; not
// Excel itself. This file is the host's answer to Application.InputBox(..., Type: 8).

using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelHost
{
    /// <summary>
    /// Excel's range input box: the prompt, an address field that starts with the selection, OK
    /// and Abbrechen. The address is typed, e.g. "AC27:AC48" or "'Rechnung'!$AC$27:$AC$48".
    /// </summary>
    internal sealed class AddressPrompt : Form
    {
        private readonly TextBox address;

        private AddressPrompt(string prompt, string title, string initial)
        {
            Text = string.IsNullOrEmpty(title) ? "Eingabe" : title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 170);

            var label = new Label { Text = prompt ?? "", Location = new Point(12, 12), Size = new Size(436, 72) };
            address = new TextBox { Name = "InputBoxAddress", Text = initial ?? "", Location = new Point(12, 92), Width = 436 };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(262, 128), Size = new Size(90, 28) };
            var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(358, 128), Size = new Size(90, 28) };
            Controls.AddRange(new Control[] { label, address, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The address typed, or null for Abbrechen or an empty field.</summary>
        internal static string Ask(IWin32Window owner, string prompt, string title, string initial)
        {
            using (var dialog = new AddressPrompt(prompt, title, initial))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }
                string text = dialog.address.Text.Trim();
                return text.Length == 0 ? null : text;
            }
        }
    }
}
