using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Single-line text box whose height comes from the layout (MinimumSize, docking,
    /// ResponsiveLayout) rather than from the font, with an inner text margin left and right.
    /// </summary>
    internal sealed class PaddedTextBox : TextBox
    {
        /// <summary>
        /// Inner margin at 96 DPI, scaled with the control's DPI.
        /// </summary>
        internal const int LogicalInset = 6;

        private const int EM_SETMARGINS = 0xD3;
        private const int EC_LEFTMARGIN = 0x1;
        private const int EC_RIGHTMARGIN = 0x2;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public PaddedTextBox()
        {
            // The frames and table rows of the forms give the height; a font-sized box would sit
            // at the top of a taller cell.
            AutoSize = false;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyTextMargins(this);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The edit control resets its margins when it gets a new font.
            ApplyTextMargins(this);
        }

        /// <summary>
        /// Sets the edit control's left and right text margins. Only the Windows edit control
        /// knows EM_SETMARGINS; elsewhere the box keeps its own margins.
        /// </summary>
        internal static void ApplyTextMargins(TextBox box)
        {
            if (!box.IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            int inset = (int)Math.Round(LogicalInset * ResponsiveLayout.DeviceDpi(box) / 96f);
            SendMessage(box.Handle, EM_SETMARGINS, (IntPtr)(EC_LEFTMARGIN | EC_RIGHTMARGIN), (IntPtr)((inset & 0xFFFF) | (inset << 16)));
        }
    }
}
