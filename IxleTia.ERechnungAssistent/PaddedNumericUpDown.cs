using System;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Number field whose inner edit box gets the same text margins as PaddedTextBox.
    /// </summary>
    internal sealed class PaddedNumericUpDown : NumericUpDown
    {
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyTextMargins();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            ApplyTextMargins();
        }

        private void ApplyTextMargins()
        {
            // The up-down control shows its value in an inner text box beside the buttons.
            foreach (Control child in Controls)
            {
                if (child is TextBox edit) PaddedTextBox.ApplyTextMargins(edit);
            }
        }
    }
}
