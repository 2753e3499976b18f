using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Sizes forms to the screen's working area and raises minimum heights of controls so text is
    /// not cut off.
    /// </summary>
    internal static class ResponsiveLayout
    {
        public static void FitToWorkingArea(Form form, bool maximize)
        {
            FitToWorkingArea(form, maximize, Size.Empty);
        }

        public static void FitToWorkingArea(Form form, bool maximize, Size preferredLogicalSize)
        {
            if (form == null || form.IsDisposed) return;
            // MinimumSize is cleared first so it cannot push the computed size above the working
            // area.
            form.MinimumSize = Size.Empty;
            if (maximize)
            {
                form.WindowState = FormWindowState.Maximized;
                return;
            }
            var area = Screen.FromControl(form).WorkingArea;
            // DPI below 96 counts as scale 1, so sizes are never shrunk for low DPI.
            var dpiScale = Math.Max(1F, form.DeviceDpi / 96F);
            var preferredWidth = preferredLogicalSize.IsEmpty ? form.Width : (int)Math.Round(preferredLogicalSize.Width * dpiScale);
            var preferredHeight = preferredLogicalSize.IsEmpty ? form.Height : (int)Math.Round(preferredLogicalSize.Height * dpiScale);
            var maxWidthFactor = preferredLogicalSize.IsEmpty ? .82F : .92F;
            var maxHeightFactor = preferredLogicalSize.IsEmpty ? .84F : .90F;
            // Example: 1280×800 logical at 144 DPI gives 1920×1200. On a 1920×1040 area, width =
            // min(1920, max(640, 1766)) = 1766 and height = min(1200, max(480, 936)) = 936.
            var width = Math.Min(preferredWidth, Math.Max(640, (int)(area.Width * maxWidthFactor)));
            var height = Math.Min(preferredHeight, Math.Max(480, (int)(area.Height * maxHeightFactor)));
            // The 640/480 floors can exceed a small area: 600 wide gives max(640, 552) = 640,
            // clamped here to 600.
            width = Math.Min(width, area.Width);
            height = Math.Min(height, area.Height);
            form.Size = new Size(width, height);
            form.Location = new Point(
                area.Left + Math.Max(0, (area.Width - width) / 2),
                area.Top + Math.Max(0, (area.Height - height) / 2));
        }

        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            // Layout is suspended once for the whole tree and resumed with a single layout pass.
            root.SuspendLayout();
            try { ApplyRecursive(root); }
            finally { root.ResumeLayout(true); }
        }

        private static void ApplyRecursive(Control control)
        {
            if (control is Button button)
            {
                // Any button whose back colour passes IsGreen is restyled as a primary button,
                // whatever green it had before.
                if (PrimaryButtonStyle.IsGreen(button.BackColor)) PrimaryButtonStyle.Configure(button);
                // EnsureMinimumHeight only raises MinimumSize, never lowers it, so repeated calls
                // are harmless.
                EnsureMinimumHeight(button, button.Font.Height + button.Padding.Vertical + 16);
            }
            if (control is Label label) EnsureMinimumHeight(label, label.Font.Height + label.Padding.Vertical + 4);
            // Multiline text boxes are left alone, since their height comes from their layout.
            if (control is TextBox textBox && !textBox.Multiline) EnsureMinimumHeight(textBox, textBox.PreferredHeight + 6);
            if (control is ComboBox comboBox) EnsureMinimumHeight(comboBox, comboBox.Font.Height + 14);
            if (control is NumericUpDown numeric) EnsureMinimumHeight(numeric, numeric.Font.Height + 14);
            // Only owner-drawn list boxes use ItemHeight for drawing, so Normal mode is skipped.
            if (control is ListBox listBox && listBox.DrawMode != DrawMode.Normal)
                listBox.ItemHeight = Math.Max(listBox.ItemHeight, listBox.Font.Height + 20);
            if (control is DataGridView grid)
            {
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                grid.RowTemplate.MinimumHeight = Math.Max(grid.RowTemplate.MinimumHeight, grid.Font.Height + 14);
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Each column is kept at least as wide as its header text plus 20 pixels.
                    var required = TextRenderer.MeasureText(column.HeaderText, grid.Font).Width + 20;
                    column.MinimumWidth = Math.Max(column.MinimumWidth, required);
                }
            }
            foreach (Control child in control.Controls) ApplyRecursive(child);
        }

        private static void EnsureMinimumHeight(Control control, int height)
        {
            var current = control.MinimumSize;
            if (current.Height < height) control.MinimumSize = new Size(current.Width, height);
        }
    }

    internal static class PrimaryButtonStyle
    {
        internal static readonly Color Green = Color.FromArgb(31, 111, 78);

        internal static bool IsGreen(Color color)
        {
            // G must exceed R by more than 25 and B by more than 15. (28,126,88) and (31,111,78)
            // pass; greys never do.
            return color.G > color.R + 25 && color.G > color.B + 15;
        }

        internal static void Configure(Button button)
        {
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Green;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Green;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 126, 87);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(23, 89, 62);
        }
    }
}
